/*
 * Exercises ClientRequest against the W_ARCHIVO table and the procedures that Setup creates. Each
 * database test builds petitions in code or from front-end style JSON, calls Execute once, and
 * checks the responses, the collected errores and, where relevant, the rows left in the table. The
 * tests on add_session, add_item, add_error and DocumentoDynamicConfig check how input is shaped,
 * without running petitions.
 */
using domain.client.Helper;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Xunit;
using Petition = domain.client.Helper.ClientRequest.Petition;

namespace domain.client.tests
{
    public class ClientRequestTests
    {
        /// <summary>
        /// Every type except insert gets the filter C_ARCHIVO = code, so one code ties a chain of
        /// petitions to a single row.
        /// </summary>
        static Petition Table(int type, string code, params (string name, object value)[] items)
        {
            var petition = new Petition() { table = "W_ARCHIVO", type = type };
            foreach (var item in items) petition.add_item(item.name, item.value);
            if (type != 1) petition.filters.Add(new Petition.GridConfig.ItemGridConfig() { name = "C_ARCHIVO", value = code });
            return petition;
        }

        [Fact]
        public void Execute_RunsTablePetitionsInOrder()
        {
            var code = Setup.NewCode();
            var request = new ClientRequest();
            // The expected counts trace as follows: insert 1, update 1, select on the old name 0
            // because the update renamed the row, plain select 1, delete 1, final select 0.
            request.petitions.Add(Table(1, code, ("C_ARCHIVO", code), ("NOMBRE_ARCHIVO", "uno.txt")));
            request.petitions.Add(Table(2, code, ("NOMBRE_ARCHIVO", "dos.txt")));
            var old = Table(0, code);
            old.condition = "NOMBRE_ARCHIVO = 'uno.txt'";
            request.petitions.Add(old);
            request.petitions.Add(Table(0, code));
            request.petitions.Add(Table(3, code));
            request.petitions.Add(Table(0, code));

            var responses = request.Execute();

            Assert.Empty(request.errores);
            Assert.Equal(new[] { 1, 1, 0, 1, 1, 0 }, responses.Select(r => r.rowsCount));
            Assert.Equal("dos.txt", responses[3].rows.Single()["NOMBRE_ARCHIVO"]);
            // Tokens are carried through, so a caller can match the third response to the petition
            // that produced it.
            Assert.Equal(old.token, responses[2].token);
            // databaseName and each response's userName are expected to reflect the opened default
            // connection and its User ID.
            Assert.Equal("dbo", request.databaseName);
            Assert.Equal("app", responses[0].userName);
        }

        [Fact]
        public void Execute_ItemActionTakesTheProcedureValue()
        {
            var petition = new Petition() { table = "W_ARCHIVO", type = 1 };
            // The item's value starts empty; the SP_NUEVO_CODIGO result, the prefix followed by a
            // UUID, is expected to replace it before the insert runs.
            petition.add_item("C_ARCHIVO", "", "value", new Petition.ItemAction()
            {
                name = "SP_NUEVO_CODIGO",
                args = { new Petition.ItemPetition() { name = "p_prefijo", value = "AC-" } }
            });
            var request = new ClientRequest();
            request.petitions.Add(petition);

            // The response's item is expected to carry the value the procedure produced, so the
            // stored row can be looked up by it.
            var code = (string)request.Execute().Single().items.Single(i => i.name == "C_ARCHIVO").value;

            Assert.Empty(request.errores);
            Assert.StartsWith("AC-", code);
            // Exec returns COUNT(*) as a long, hence 1L.
            Assert.Equal(1L, Setup.Exec("SELECT COUNT(*) FROM W_ARCHIVO WHERE C_ARCHIVO = @c", ("@c", code)));
        }

        [Fact]
        public void Execute_FailingPetitionReportsItsTokenAndTheNextStillRuns()
        {
            // como lo envía el front end: JSON
            var request = JsonConvert.DeserializeObject<ClientRequest>("{ petitions: [ { token: 'mala', table: 'NO_EXISTE' }, "
                + "{ table: 'W_ARCHIVO', filters: [ { name: 'C_ARCHIVO', value: '" + Setup.AddFile() + "' } ] } ] }");

            var responses = request.Execute();

            // Exactly one error is expected, carrying the failing petition's token and the server
            // message naming the table. The same error also appears on the first response, while
            // the second response still returns its row.
            var error = Assert.Single(request.errores);
            Assert.Equal("mala", error.token);
            Assert.Contains("NO_EXISTE", error.message);
            Assert.Equal("mala", Assert.Single(responses[0].errors).token);
            Assert.Equal(1, responses[1].rowsCount);
        }

        [Theory]
        [InlineData("NO_EXISTE", "CL")]
        [InlineData("SRVSQL_CERRADO", "DB")]
        public void Execute_ReportsAConnectionThatCannotBeUsed(string connectTo, string origin)
        {
            // NO_EXISTE is expected to fail before connecting (origin CL) and SRVSQL_CERRADO when
            // opening (origin DB). In both cases Execute is expected to return no responses and
            // the error has no token.
            var request = new ClientRequest() { connectTo = connectTo };
            request.petitions.Add(new Petition() { table = "W_ARCHIVO" });

            Assert.Empty(request.Execute());

            var error = Assert.Single(request.errores);
            Assert.Equal(origin, error.origin);
            Assert.Equal("", error.token);
        }

        [Theory]
        [InlineData(true, 0L)]
        [InlineData(false, 1L)]
        public void Execute_TransactionIsRolledBackOnFailureAndCommittedOnSuccess(bool transaction, long rowsLeft)
        {
            var code = Setup.NewCode();
            var petition = new Petition() { table = "W_ARCHIVO", type = 1, transaction = transaction };
            // el procedimiento inserta la fila y el insert repite la clave: falla
            petition.add_item("C_ARCHIVO", "", "value", new Petition.ItemAction()
            {
                name = "SP_REGISTRA",
                args = { new Petition.ItemPetition() { name = "p_codigo", value = code } }
            });
            var request = new ClientRequest();
            request.petitions.Add(petition);
            // Type 1 adds no filter, so the null code is never used.
            var next = Table(1, null, ("C_ARCHIVO", code + "-2"));
            next.transaction = true;
            request.petitions.Add(next);

            request.Execute();

            Assert.Single(request.errores);
            // With a transaction, the failing insert's rollback also removes the row SP_REGISTRA
            // inserted, leaving 0 rows; without one, that row stays, leaving 1. The next petition
            // always adds code-2 in its own transaction, hence rowsLeft + 1 and the LIKE on the
            // code prefix.
            Assert.Equal(rowsLeft + 1, Setup.Exec("SELECT COUNT(*) FROM W_ARCHIVO WHERE C_ARCHIVO LIKE @c", ("@c", code + "%")));
        }

        [Fact]
        public void AddSession_TakesEveryVariableOfTheSession()
        {
            var context = Setup.NewContext();
            context.Session["SESSION_ID"] = "usuario";
            context.Session["EMPRESA"] = 7;
            var request = new ClientRequest();

            request.add_session(new HttpSessionStateWrapper(context.Session));

            // Session variables are expected in the order they were set, with values kept as
            // stored, so 7 stays an int.
            Assert.Equal(new[] { "SESSION_ID", "EMPRESA" }, request.sessions.Select(s => s.name));
            Assert.Equal(7, request.sessions[1].value);
        }

        [Fact]
        public void Petition_AddItemSkipsNamelessItemsAndTakesDictionaries()
        {
            var petition = new Petition();
            // Expected: an empty name is dropped, a dictionary adds one item per key in key order,
            // and a null dictionary adds nothing.
            petition.add_item("", 1);
            petition.add_item(new Dictionary<string, dynamic> { { "A", 1 }, { "B", "dos" } });
            petition.add_item((Dictionary<string, dynamic>)null);

            Assert.Equal(new[] { "A", "B" }, petition.items.Select(i => i.name));
        }

        [Fact]
        public void AddError_KeepsOnlyErrorsWithAMessage()
        {
            var response = new ClientResponse();
            // An empty message is expected to be dropped; the positional arguments map to type,
            // origin, message and number.
            response.add_error(_message: "");
            response.add_error("DB", "CL", "falló", 5);

            var error = Assert.Single(response.errors);
            Assert.Equal(("DB", "CL", "falló", 5), (error.type, error.origin, error.message, error.number));
        }

        [Fact]
        public void DocumentoDynamicConfig_FillsEmptyValues()
        {
            // Empty or null values are expected to be replaced: the name with documento_ plus 14
            // digits and .pdf, the paper with A4, and the copies defaulting to 1.
            var config = new Petition.DocumentoDynamicConfig() { nombre_documento = "", papel = null };

            Assert.Matches(@"^documento_\d{14}\.pdf$", config.nombre_documento);
            Assert.Equal("A4", config.papel);
            Assert.Equal(1, config.copias);
        }
    }
}
