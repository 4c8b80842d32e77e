namespace global.helper
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class Utils
    {
        public static string ReverseString(string _text)
        {
            char[] _chars = _text.ToCharArray();
            Array.Reverse(_chars);
            return new string(_chars);
        }

        /// <summary>
        /// Lee el valor que escribe SetValueOfCookieBase: JSON en base64 invertido.
        /// </summary>
        public static Dictionary<string, dynamic> GetObjBase64Reverse(string _value)
        {
            string _base64 = ReverseString(_value ?? "");
            //la cookie puede llegar sin el relleno "=" (Mono lo quita del inicio del valor)
            _base64 = _base64.PadRight(_base64.Length + (4 - _base64.Length % 4) % 4, '=');
            string _json = Encoding.UTF8.GetString(Convert.FromBase64String(_base64));
            return JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(_json) ?? new Dictionary<string, dynamic>();
        }
    }
}
