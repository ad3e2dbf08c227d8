/*
 * Exposes a remote application server to COM clients by forwarding each call to a WCF channel held
 * in com, turning COM variants such as DBNull or single values into the object[] arguments the
 * contract expects. Server faults become a COMException with the fault text, and most other errors
 * a COMException that starts with the exception type name. Set_Appserver must run first to create
 * the channel, and ProgramLogin keeps its input so that InicializaServer can rebuild the channel
 * and log in again after a transport failure or timeout. AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams and AS_RowRequest then retry once, while AS_ApplyUpdates and
 * EjecutarSQL reconnect but only report the error.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;

namespace KNmRprcoBD
{
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.AutoDual)]
    [GuidAttribute("F68DEE85-2128-4ED9-B9D8-740B5F2E7B75")]
    [ProgId("KNmRprcoBD.KNmRprco")]
    public class KNmRprco : IKNmRprco, IAppServer, IDisposable
    {
        /// <summary>
        /// Proxy that every call goes through; it stays null until Set_Appserver runs, so a call
        /// made earlier fails with a NullReferenceException that the general handler turns into a
        /// COMException.
        /// </summary>
        private ServiceReference.IKNmRprcoWCF com;
        /// <summary>
        /// Fixed text appended to the exception type name when a transport failure or timeout is
        /// reported; it replaces the exception's own message.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last input given to ProgramLogin, which InicializaServer sends again on reconnect; it is
        /// stored before the cast, so input that fails the login is kept as well.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the outputs of the repeated login in InicializaServer; g_Txterror
        /// becomes the message of its COMException when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, used again to rebuild the channel on
        /// reconnect.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// A null result from the server is returned as DBNull.Value, so the COM caller gets a null
        /// variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                    return DBNull.Value;
                else
                    return result;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this handler must stay
                // before the next one; otherwise a fault reported by the server would start a
                // reconnect.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Reconnect and log in again, but do not send the delta again: the server may
                // already have applied it.
                InicializaServer();
                // If the new login fails, InicializaServer throws its own COMException with the
                // login error, and this line is not reached.
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (TimeoutException ex)
            {
                // A timeout is handled like a transport failure: reconnect, then report, with no
                // resend.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A COM caller may pass a null string; the contract gets an empty one instead.
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            // Wraps Params for the object[] contract: an array passes through unchanged, DBNull
            // becomes { "" } after the step above, and a single value such as 5 becomes { 5 }.
            object[] objArray;
            if (Params is object[])
            {
                objArray = (object[])Params;
            }
            else
            {
                objArray = new object[] { Params };
            }
            try
            {
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                // The ref Params returned to the caller is reset to an empty string, so values the
                // server put in objArray are not passed back.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects and retries the same request once; a failure of the retry is thrown
                // from inside this handler, so it leaves the method as the raw WCF exception
                // rather than a COMException.
                InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Unlike the other AS_ reads, a timeout here also leads to the reconnect and the
                // single retry.
                InicializaServer();
                object result = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref objArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objArray;
            // Only DBNull is replaced. Any other value is cast directly, and because the cast is
            // outside the try block, a non-array raises an InvalidCastException that is not
            // wrapped in a COMException.
            if (!(Data is DBNull))
            {
                objArray = (object[])Data;
            }
            else
            {
                objArray = new object[] { "" };
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, objArray);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Retries once on a new channel; timeouts below are only reported, with no
                // reconnect.
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, objArray);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // Same single retry after reconnect as AS_DataRequest; a second failure leaves the
                // method unwrapped.
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Never reconnects: transport failures are reported with their own message, timeouts with
        /// the fixed Message text, and the command is not sent again.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                this.g_data_in = p_data_in;
                // A non-array input throws InvalidCastException, which the last handler reports as
                // a COMException with its message only.
                object[] myParam = (object[])p_data_in;
                object[] data_out;
                int result = this.com.ProgramLogin(myParam, out data_out, out p_txtError);
                p_data_out = data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Transport failures are returned as result 1, a failed login, with the message in
                // p_txtError rather than thrown, so InicializaServer reports them.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] myParam;
            // DBNull becomes { "" } so the contract gets an array; any other non-array value fails
            // the cast outside the try block with an unwrapped InvalidCastException.
            if (pDataIN is DBNull)
            {
                myParam = new object[] { "" };
            }
            else
            {
                myParam = (object[])pDataIN;
            }

            try
            {
                object[] data_out;
                int result = this.com.Generic(myParam, out data_out);
                pDataOUT = data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Nothing here reconnects, so later calls keep using the same channel.
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // From here on, messages put two spaces between the type name and the text, and no
                // method below reconnects except EjecutarSQL.
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try block, so a non-array argument is reported as a
                // COMException that names InvalidCastException.
                object[] myParam = (object[])pArrPrograma;
                object[] data_out;
                this.com.BuscarPathProgramaArreglo(myParam, pStParams, pStTipUsua, pStCodUsua, out data_out);
                pDataOUT = data_out;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Casts inside the try block as BuscarPathProgramaArreglo does, so a bad argument
                // is reported the same way.
                object[] myData = (object[])pDataIN;
                return this.com.GenerarRMT(myData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] myData = (object[])pDataIN;
                this.com.AsignaEmpresa(myData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] myData = (object[])pDataIN;
                object[] data_out;
                int result = this.com.EjecutarSQL(myData, out data_out, out pStError);
                pDataOUT = data_out;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Reconnects, but does not run the SQL again: a statement that reached the server
                // before the failure may already have run.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException ex)
            {
                // A timeout is handled the same way: reconnect, without running the SQL again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + this.Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the stored host and port, then sends the stored login input
        /// again; a result of 1 ends in a COMException carrying the login error, and any other
        /// result counts as success. ProgramLogin itself returns 1 on a transport failure or
        /// timeout, so an unreachable server also surfaces here. Set_Appserver and ProgramLogin
        /// must have run before, because these fields are the only source of the values.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the arguments for later reconnects, then aborts the old channel, which may be
        /// faulted, and creates a new one.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            if (this.com != null)
                ((IClientChannel)this.com).Abort();
            // The contract requires a session, which WCF binds to a channel, so a fresh channel
            // starts a fresh session; this is why InicializaServer logs in again after calling
            // this.
            this.com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmRprcoWCF>(host, port).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IDisposable Members

        /// <summary>
        /// A faulted channel cannot be closed normally, so it is aborted; otherwise Close ends the
        /// session in order. com keeps the closed channel until Set_Appserver replaces it.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((ICommunicationObject)com).Close();
                }
            }
        }

        #endregion
    }
}
