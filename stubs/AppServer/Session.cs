// Part of the application server stand-in (see Server.cs): the service of one session, over
// in-memory providers shared by all sessions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmCompeBD.ServiceReference;

namespace AppServer
{
    public class Session : IKNmCompeWCF
    {
        private readonly Dictionary<string, List<object>> providers;
        private string user;

        public Session(Dictionary<string, List<object>> providers)
        {
            this.providers = providers;
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN != null && pDataIN.Length > 0 ? Convert.ToString(pDataIN[0]) : "";
            if (name == "")
            {
                pDataOUT = null;
                pStError = "Usuario requerido";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { name };
            pStError = "";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            LoggedIn();
            return providers.Keys.ToArray<object>();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> records = Records(ProviderName);
            lock (records)
                records.Add(Delta);
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            List<object> records = Records(ProviderName);
            object[] result;
            lock (records)
                result = (Count >= 0 ? records.Take(Count) : records).ToArray();
            RecsOut = result.Length;
            return result;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Records(ProviderName);
            return new object[] { ProviderName, Data };
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Records(ProviderName);
            return new object[] { ProviderName, OwnerData };
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Records(ProviderName);
            return new object[] { ProviderName, Row, RequestType, OwnerData };
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Records(ProviderName);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pDataIN;
            return pDataIN?.Length ?? 0;
        }

        public DateTime BuscarFechaServidor()
        {
            LoggedIn();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            LoggedIn();
            Console.WriteLine("ActualizarSalidas " + pStCodProg + " (" + user + ")");
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            LoggedIn();
            pDataOUT = pArrPrograma;
        }

        public int GenerarRMT(object[] pDataIN)
        {
            LoggedIn();
            return pDataIN?.Length ?? 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            LoggedIn();
            Console.WriteLine("AsignaEmpresa " + string.Join(", ", pDataIN ?? new object[0]) + " (" + user + ")");
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            LoggedIn();
            Console.WriteLine("EjecutarSQL " + string.Join(", ", pDataIN ?? new object[0]) + " (" + user + ")");
            pDataOUT = pDataIN;
            pStError = "";
            return pDataIN?.Length ?? 0;
        }

        private void LoggedIn()
        {
            if (user == null)
                throw new FaultException("Sesión no iniciada");
        }

        private List<object> Records(string providerName)
        {
            LoggedIn();
            if (!providers.TryGetValue(providerName ?? "", out List<object> records))
                throw new FaultException("Proveedor no encontrado: " + providerName);
            return records;
        }
    }
}
