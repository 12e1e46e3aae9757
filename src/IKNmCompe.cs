/*
 * COM-visible interface with a fixed GUID listing the operations, apart from the AS_ calls, that
 * COM clients reach on KNmCompe; KNmCompe implements each by reshaping variant arguments into
 * object arrays and forwarding them to the matching WCF service operation.
 */
using System.Runtime.InteropServices;
using System;    

namespace KNmCompeBD
{        
    [ComVisible(true)]
    [Guid("7707A7BB-3E29-4D57-8E46-173F82A5019D")]
    public interface IKNmCompe
    {
        void    Set_Appserver(string host, string port);
        int     ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int     Generic(object pDataIN, out object  pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
