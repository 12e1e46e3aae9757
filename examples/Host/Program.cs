// The example host: plays the COM host's part, which creates KNmCompe, connects it, logs in and
// calls it. Host <host> <port> <user>
using System;
using KNmCompeBD;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            KNmCompe compe = new KNmCompe();
            compe.Set_Appserver(args[0], args[1]);
            // The user name goes in as the first element of the input array; with no third
            // argument an empty name is sent.
            int result = compe.ProgramLogin(new object[] { args.Length > 2 ? args[2] : "" }, out object dataOut, out string error);
            Console.WriteLine("ProgramLogin: " + result + ", data out: " + Show(dataOut) + ", error: " + error);
            // Success needs both checks: when no server can be reached, ProgramLogin still returns
            // 0 and reports the failure only in the error text.
            if (result == 0 && string.IsNullOrEmpty(error))
            {
                Console.WriteLine("BuscarFechaServidor: " + compe.BuscarFechaServidor());
                object[] names = (object[])compe.AS_GetProviderNames();
                Console.WriteLine("AS_GetProviderNames: " + Show(names));
                object parameters = DBNull.Value;
                object ownerData = null;
                // A Count of -1 asks for every record of the first provider, so at least one
                // provider name must come back.
                object records = compe.AS_GetRecords((string)names[0], -1, out int recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords(" + names[0] + "): " + Show(records) + ", RecsOut: " + recsOut);
            }
            compe.Dispose();
        }

        private static string Show(object value)
        {
            // Nested arrays print recursively, so { "a", { 1, 2 } } gives "{ a, { 1, 2 } }", and
            // null prints as an empty string.
            return value is object[] items ? "{ " + string.Join(", ", Array.ConvertAll(items, Show)) + " }" : Convert.ToString(value);
        }
    }
}
