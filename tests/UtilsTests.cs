/*
 * Checks Utils' file, Excel, query and cookie helpers against rows that Setup adds. The file tests
 * store either bytes or a blob URL in W_ARCHIVO and expect the same bytes back; the blob case
 * first uploads into the development storage account. The cookie tests build a context with
 * Setup.NewContext and decode the response's appToken, reversed base64 of JSON, with
 * GetObjBase64Reverse.
 */
using ClosedXML.Excel;
using Microsoft.WindowsAzure.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using Xunit;

namespace domain.client.tests
{
    public class UtilsTests
    {
        /// <summary>
        /// The same bytes serve both ways of storing a file and are compared byte for byte.
        /// </summary>
        static readonly byte[] content = Encoding.UTF8.GetBytes("contenido");

        [Fact]
        public void GetFileFromBD_ReadsTheBytesOfTheRow()
        {
            var file = Utils.GetFileFromBD(Setup.AddFile(content, name: "fila.txt"));

            Assert.Equal(content, file.archivo_byte);
            Assert.Equal("fila.txt", file.nombre_archivo);
        }

        [Fact]
        public void GetFileFromBD_ReadsTheBlobOfTheRow()
        {
            // Uses the local development storage account; the container is created on first use
            // and each blob gets a fresh name.
            var container = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient().GetContainerReference("archivos");
            container.CreateIfNotExists();
            var blob = container.GetBlockBlobReference(Setup.NewCode());
            blob.UploadFromByteArray(content, 0, content.Length);

            var file = Utils.GetFileFromBD(Setup.AddFile(url: blob.Uri.AbsoluteUri));

            Assert.Equal(content, file.archivo_byte);
        }

        [Fact]
        public void GetFileFromBD_RefusesAnUnknownCode()
        {
            // An unknown code is expected to throw a plain Exception with exactly this message.
            var error = Assert.Throws<Exception>(() => Utils.GetFileFromBD("no-existe"));
            Assert.Equal("El archivo solicitado no existe.", error.Message);
        }

        [Fact]
        public void GetFileBytesFromBD_ReadsTheBytesOrNothing()
        {
            Assert.Equal(content, Utils.GetFileBytesFromBD(Setup.AddFile(content)));
            // For an unknown code, GetFileBytesFromBD is expected to return null instead of
            // throwing like GetFileFromBD.
            Assert.Null(Utils.GetFileBytesFromBD("no-existe"));
        }

        [Fact]
        public void ReadExcelFromDB_ReadsTheFirstSheetUnderItsHeader()
        {
            var stream = new MemoryStream();
            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.AddWorksheet("Hoja1");
                // Column 1's header "Nombre " has a trailing space, and column 2 has no header.
                // The test expects the space trimmed, the headerless column left out, and the
                // number 30 read back as the text "30".
                sheet.Cell(1, 1).Value = "Nombre ";
                sheet.Cell(1, 3).Value = "Edad";
                sheet.Cell(2, 1).Value = "Ana";
                sheet.Cell(2, 2).Value = "sin nombre";
                sheet.Cell(2, 3).Value = 30;
                workbook.SaveAs(stream);
            }

            var rows = Utils.ReadExcelFromDB(Setup.AddFile(stream.ToArray(), name: "libro.xlsx"));

            var row = Assert.Single(rows);
            Assert.Equal("Ana", row["Nombre"]);
            Assert.Equal("30", row["Edad"]);
        }

        [Fact]
        public void ReadExcelFromDB_ReportsAFileItCannotRead()
        {
            Assert.ThrowsAny<Exception>(() => Utils.ReadExcelFromDB("no-existe"));
        }

        [Fact]
        public void GetQueryData_RunsTheNamedProcedure()
        {
            var name = Setup.NewCode();
            var code = Setup.AddFile(name: name);

            // Parameter names are given without "@"; the procedure is expected to be called by
            // name with them.
            var rows = Utils.GetQueryData("SP_ARCHIVOS", new Dictionary<string, dynamic> { { "p_nombre", name } });

            Assert.Equal(code, Assert.Single(rows)["C_ARCHIVO"]);
        }

        [Fact]
        public void SetValueOfCookieBase_UpdatesTheFieldOfTheRequestCookie()
        {
            var context = Setup.NewContext();
            // The cookie value is base64 of the JSON written backwards, the form that
            // GetObjBase64Reverse reads.
            context.Request.Cookies.Add(new HttpCookie("appToken", global.helper.Utils.ReverseString(
                Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"EMPRESA\":\"1\",\"SEDE\":\"2\"}")))));

            Utils.SetValueOfCookieBase("EMPRESA", "9");

            var token = global.helper.Utils.GetObjBase64Reverse(context.Response.Cookies["appToken"].Value);
            // Only the named field changes; the other fields of the request cookie are expected to
            // carry over into the response cookie.
            Assert.Equal(new Dictionary<string, dynamic> { { "EMPRESA", "9" }, { "SEDE", "2" } }, token);
        }

        [Fact]
        public void SetValueOfCookieBase_WritesTheSession()
        {
            var context = Setup.NewContext();
            context.Session["SESSION_ID"] = "usuario";
            context.Session["SESSION_PWD"] = "clave";

            // With no arguments, the cookie is expected to be built from the session, keeping
            // SESSION_ID and leaving out SESSION_PWD.
            Utils.SetValueOfCookieBase();

            var token = global.helper.Utils.GetObjBase64Reverse(context.Response.Cookies["appToken"].Value);
            Assert.Equal("usuario", token["SESSION_ID"]);
            Assert.False(token.ContainsKey("SESSION_PWD"));
        }
    }
}
