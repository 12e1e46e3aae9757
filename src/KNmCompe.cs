/*
 * Exposes a session-based WCF service to COM clients. Each public method reshapes COM variants
 * into the object arrays the service contract takes, forwards the call through the channel in com,
 * and turns the reply or error back into what COM expects. Set_Appserver must run first to build
 * the channel, then ProgramLogin, whose input InicializaServer replays to reconnect after
 * communication failures or timeouts. Service faults reach the caller as a COMException with their
 * message, while other errors mostly carry their exception type name as well. Depending on the
 * method, a lost connection is reconnected and resent, reconnected and only reported, or just
 * reported.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KactusDiscovery;

namespace KNmCompeBD
{
    /// <summary>
    /// AutoDual publishes a class interface covering every public member, so COM clients can bind
    /// to the AS_ methods and Dispose as well as to the IKNmCompe members; the Guid and ProgId fix
    /// the identity by which clients register and create the object.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("C0E81F33-4C38-41A0-861C-2ACD53DAF46C")]
    [ProgId("KNmCompeBD.KNmCompe")]
    public class KNmCompe : IKNmCompe, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Proxy for the current session, replaced on every Set_Appserver call. It is null until
        /// Set_Appserver first runs, so a call made before that fails with NullReferenceException,
        /// which the catch-all blocks wrap in a COMException.
        /// </summary>
        private ServiceReference.IKNmCompeWCF  com;
        /// <summary>
        /// Input of the last ProgramLogin call, kept so InicializaServer can log in again with the
        /// same data after replacing the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the output and error text of the login that InicializaServer performs;
        /// g_Txterror becomes the COMException message when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint from the last Set_Appserver call, reused by InicializaServer to build a new
        /// channel to the same place.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// Session-expired text appended to an exception type name when a communication failure or
        /// timeout is reported. The AS_ methods and Generic join the two directly, while the later
        /// methods put two spaces between them.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmCompe()
        {
        }
        
        /// <summary>
        /// On a communication failure or timeout it reconnects and logs in again. It resends the
        /// same delta once only when the channel had already faulted, so the delta never left;
        /// otherwise the server may have applied it, and a COMException with the session-expired
        /// message is raised instead. A second failure on the retry is not caught here and reaches
        /// the caller as is.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            object result2;
            try
            {                
                result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop hands to the caller
                // as a Null variant rather than an Empty one.
                if (result == null)
                    return System.DBNull.Value;
                else
                    return result;
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }        
            catch(System.ServiceModel.CommunicationException e)
	        {
                // Reconnecting happens before the faulted check, so even when the delta is not
                // resent the object is left with a fresh, logged-in channel for the next call. If
                // that login returns 1, its COMException is raised instead of the session message.
                InicializaServer();
                if ((e is System.ServiceModel.CommunicationObjectFaultedException) == false)
                    throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
                result2 = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result2 == null)
                	return System.DBNull.Value;
                else
                	return result2;
            }           
            catch(System.TimeoutException e)
	        {
                InicializaServer();                
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                // Other errors keep their type name, written straight before the message with no
                // separator; a call made before Set_Appserver, for example, reports a
                // NullReferenceException this way.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }
        }

        /// <summary>
        /// Unlike AS_ApplyUpdates, a record fetch is resent after any communication failure or
        /// timeout once the channel has been rebuilt, whether or not the channel had faulted. An
        /// exception from the resend is thrown inside the catch block, so it reaches the caller
        /// without COMException wrapping.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            // Example of the normalisation: DBNull Params becomes "" here and then {""} below. An
            // object[] such as {1, 2} is passed on as that same array, any other value such as 5
            // is wrapped as {5}, and null is wrapped as {null}.
            if (Params is System.DBNull)
            {
                Params = "";
            }            
            object[] obj;
      		if (Params is object[] && (Params is System.DBNull) == false)
                obj = (object[])Params;
            else{
                obj = new object[1];
                 obj[0] = Params;
            }
            object result;
            try
            {                                
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref obj, ref OwnerData);                
                // On success Params comes back to the caller as an empty string; whatever the
                // service writes into obj through ref is not copied back.
                Params="";
                return result;
            }
            catch(System.ServiceModel.FaultException ex)
	        {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }        
            catch(System.ServiceModel.CommunicationException)
	        {         
                // The communication and timeout paths both reconnect and resend the same obj, so a
                // fetch that timed out is repeated rather than reported.
                InicializaServer();       
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref obj, ref OwnerData);
                Params="";
                return result;
            }           
            catch(System.TimeoutException)
	        {
                InicializaServer();
                result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref obj, ref OwnerData);
                Params="";
                return result;
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {            
            object[] obj;
            // Data must be DBNull, which becomes {""}, or an object[]; null passes on as a null
            // array. The cast sits before the try, so any other type raises InvalidCastException
            // directly rather than a COMException.
            if ((Data is System.DBNull)==false)
                obj = (object[])Data;
            else{
                obj = new object[1];
                obj[0] = "";
            }                
            try
            {
                return this.com.AS_DataRequest(ProviderName, obj);
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }        
            catch(System.ServiceModel.CommunicationException)
	        {  
                // A communication failure reconnects and resends whatever its exact type, whereas
                // a timeout in this method only reports the session message without rebuilding the
                // channel.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, obj);
            }        
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }                  
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }               
            catch(System.ServiceModel.CommunicationException)
	        {
                // Recovery is the same as in AS_DataRequest: a communication failure leads to a
                // resend after reconnecting, a timeout is only reported, and a failure of the
                // resend escapes unwrapped.
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            } 
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {                
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }               
            catch(System.ServiceModel.CommunicationException)
	        {
                // The resend goes out on the rebuilt channel with the same ProviderName and
                // OwnerData reference.
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            } 
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }   
            catch(System.ServiceModel.CommunicationException)
	        {
                // Row is forwarded as the same object on the resend; as in the other read methods,
                // a timeout is reported without reconnecting.
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }
            
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {                
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }               
            catch(System.ServiceModel.CommunicationException e)
	        {
                // Unlike the other AS_ methods, a communication failure here is neither
                // reconnected nor resent. It is reported with only its own message, and the
                // channel is left as it is.
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the call so InicializaServer can replay it; because
                // InicializaServer itself calls this method, every reconnect stores the same value
                // again.
                this.g_data_in = p_data_in;
                // p_data_in must be an object[]; any other type ends in the catch-all and becomes
                // a COMException carrying only the InvalidCastException message.
                object[] array = (object[])p_data_in;
                object[] arrayOut;
                int result = this.com.ProgramLogin(array, out arrayOut, out p_txtError);
                p_data_out = arrayOut;
                return result;
            }
            catch(System.ServiceModel.FaultException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch(System.ServiceModel.CommunicationException e)
	        {
                // Communication failures and timeouts do not throw. They return 0, with the boxed
                // integer 0 as output and the exception message as error text, and because
                // InicializaServer treats only 1 as a failed login, these returns never raise
                // there.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }           
            catch(System.TimeoutException e)
	        {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] obj;
      		// DBNull input is sent as {""}. Any other value that is not an array fails the cast
      		// outside the try and raises InvalidCastException unwrapped.
      		if (pDataIN is System.DBNull)
            {
				obj = new object[1];
                obj[0] = "";
            }
      		else
            {
                obj = (object[])pDataIN;
            }
            try
            {
                object[] array;
                int result = this.com.Generic(obj, out array);
                pDataOUT = array;
                return result;
            }
            catch(System.ServiceModel.FaultException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch(System.ServiceModel.CommunicationException e)
	        {
                // Generic never reconnects: communication failures and timeouts report the session
                // message joined straight to the type name, and the channel stays as it was.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {                
                return this.com.BuscarFechaServidor();
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }               
            catch(System.ServiceModel.CommunicationException e)
	        {
                // From this method on, failures are reported with two spaces between the type name
                // and the text, and none of the methods below except EjecutarSQL reconnects.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            } 
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {                
                this.com.ActualizarSalidas(pStCodProg);
            }               
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            } 
            catch(System.ServiceModel.CommunicationException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }                  
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // Because the cast is inside the try, a pArrPrograma that is not an array surfaces
                // as a COMException naming InvalidCastException, unlike Generic, where the cast
                // sits outside the try.
                object[] array = (object[])pArrPrograma;
                object[] arrayOut;                
                this.com.BuscarPathProgramaArreglo(array, pStParams, pStTipUsua, pStCodUsua, out arrayOut);
                pDataOUT = arrayOut;
            }
            catch(System.ServiceModel.FaultException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch(System.ServiceModel.CommunicationException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            }
        }  

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The cast follows the same rule as in BuscarPathProgramaArreglo: input that is
                // not an array is reported as a wrapped InvalidCastException.
                object[] array = (object[])pDataIN;
                return this.com.GenerarRMT(array);
            }
            catch(System.ServiceModel.FaultException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch(System.ServiceModel.CommunicationException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {                
                // AsignaEmpresa returns nothing, so a COM caller learns of failure only through
                // the COMException raised by one of the handlers below.
                object[] array = (object[])pDataIN;
                this.com.AsignaEmpresa(array);                
            }
            catch(System.ServiceModel.FaultException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch(System.ServiceModel.CommunicationException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(System.TimeoutException e)
	        {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            }
        }

        /// <summary>
        /// Communication failures and timeouts reconnect and log in again. The statement is rerun
        /// once only when the channel had already faulted, so it never left; otherwise it may have
        /// run on the server, and a COMException with the session-expired message is raised instead.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {                
                object[] array = (object[])pDataIN;
                object[] arrayOut;
                int result = this.com.EjecutarSQL(array, out arrayOut, out pStError);
                pDataOUT = arrayOut;
                return result;
            }
            catch(System.ServiceModel.FaultException e)
	        {                
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }            
            catch(System.ServiceModel.CommunicationException e)
	        {   
                // As in AS_ApplyUpdates, reconnecting comes before the faulted check, so the
                // object has a fresh channel even when the statement is only reported and not
                // rerun.
                InicializaServer();                
                if ((e is System.ServiceModel.CommunicationObjectFaultedException) == false)
                    throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
                // pDataIN is cast again because the array from the try block is out of scope here.
                // A cast that failed in the try never reaches this path, since
                // InvalidCastException is not a CommunicationException.
                object[] array = (object[])pDataIN;
                object[] arrayOut;
                int result = this.com.EjecutarSQL(array, out arrayOut, out pStError);
                pDataOUT = arrayOut;
                return result;
            }                        
            catch(System.TimeoutException e)
	        {
                InicializaServer();                
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch(Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName+ "  " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the stored endpoint and logs in again with the input of the
        /// last ProgramLogin; if either was never set, the rebuild uses null host, port or login
        /// data. A login result of 1 raises g_Txterror as a COMException, while a login that fails
        /// on the wire comes back as 0 through ProgramLogin's own handlers and does not raise here.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
            
        }

        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;            
            // Aborts the previous channel, which may be broken, before replacing it.
            ((System.ServiceModel.ICommunicationObject)this.com)?.Abort();
            // The new channel is taken from a ServiceWrapper built with the given host and port.
            // On the first call com was null, so the ?. above skipped Abort.
            this.com = new ServiceWrapper<ServiceReference.IKNmCompeWCF>(host, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }

        public void Dispose()
        {
            if(this.com !=null)
            {
                System.ServiceModel.IClientChannel channel = (System.ServiceModel.IClientChannel)this.com;
                // A faulted channel is aborted because Close on a faulted WCF channel throws;
                // otherwise Close ends the session normally. com keeps its reference afterwards.
                if(channel.State == System.ServiceModel.CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close(); 
            }
        }
    }
}
