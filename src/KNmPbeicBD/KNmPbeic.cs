/*
 * Connects COM callers to a session-based WCF service. Each public method turns its COM variant
 * arguments into object arrays, makes the same call on the channel held in appServer, and returns
 * the results through its return value and out and ref parameters. Set_Appserver builds the
 * channel and ProgramLogin signs in. ProgramLogin also records its input, so InicializaServer can
 * later rebuild the channel and replay that login. When the connection is lost, and in some
 * methods on a timeout as well, the request runs once more after InicializaServer; other methods
 * just report the failure as a COMException, and Dispose closes or aborts the channel.
 */
namespace KNmPbeicBD
{
    using Midas;
    using System;
    using System.Runtime.InteropServices;
    using AppServerBridge.ServiceReference;
    using ServiceModel = System.ServiceModel;

    /// <summary>
    /// This class is exposed to COM with a dual class interface under the ProgId shown.
    /// Set_Appserver must be called before any other member, because appServer is null until then.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmPbeicBD.KNmPbeic"), Guid("928AB165-9BE6-4FC2-9D25-22BDFD3136F4"), ComVisible(true)]
    public class KNmPbeic : IKNmPbeic, IAppServer, IDisposable
    {
        /// <summary>
        /// All calls go through this one channel. It stays null until Set_Appserver runs, and
        /// InicializaServer replaces it with a fresh one, so a request retried after reconnecting
        /// uses the new channel.
        /// </summary>
        private IAppServerWcf appServer;
        /// <summary>
        /// Holds the input of the most recent ProgramLogin call, so InicializaServer can replay the
        /// same login on a rebuilt channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Receives the output of a replayed login, with g_Txterror below receiving its error text.
        /// InicializaServer reads g_Txterror when that login does not return 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Holds the two values last given to Set_Appserver, together with g_valueB below. They are
        /// reused unchanged each time the channel is rebuilt.
        /// </summary>
        private string g_valueA;
        private string g_valueB;
        /// <summary>
        /// Fixed user-facing text that asks the user to sign in again after a period of inactivity.
        /// Several connection-failure and timeout paths put it after the exception type name, in
        /// place of the exception's own message.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// A null result from the service becomes DBNull.Value, so a COM caller receives a null
        /// variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object retVal;
            try
            {
                retVal = this.appServer.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retVal == null)
                {
                    return DBNull.Value;
                }
                return retVal;
            }
            catch (ServiceModel.FaultException exception)
            {
                // This clause has to come first because FaultException derives from
                // CommunicationException. A fault sent back by the service is therefore reported
                // as an error and does not trigger a reconnect and a second attempt.
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                // On a lost connection the channel is rebuilt, the login is replayed, and the same
                // request is sent once more. If InicializaServer or the second call throws, that
                // exception leaves the method unwrapped, because sibling catch clauses do not
                // cover code inside a catch block.
                this.InicializaServer();
                retVal = this.appServer.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retVal == null)
                {
                    return DBNull.Value;
                }
                return retVal;
            }
            catch (TimeoutException)
            {
                // A timeout is handled the same way as a lost connection. It needs its own clause
                // because TimeoutException does not derive from CommunicationException.
                this.InicializaServer();
                retVal = this.appServer.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retVal == null)
                {
                    return DBNull.Value;
                }
                return retVal;
            }
            catch (Exception exception)
            {
                // Any other exception becomes a COMException whose text is the full type name
                // joined straight to the message, with no separator, such as
                // "System.InvalidCastException" followed directly by the message.
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Params may arrive as DBNull, as a single value or as an object array, and is turned into
        /// the array the service expects. A null CommandText is sent as an empty string.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object retVal;
            object[] arrParams;
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull is replaced by an empty string here so that the branch below wraps it like
            // any other single value.
            if (Params is DBNull)
            {
                Params = "";
            }
            if ((Params is object[]) && !(Params is DBNull))
            {
                arrParams = (object[])Params;
            }
            else
            {
                // A single value is wrapped in a one-element array: Params = 5 is sent as { 5 },
                // and a DBNull that became "" is sent as { "" }.
                arrParams = new object[] { Params };
            }
            try
            {
                retVal = this.appServer.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // Params is cleared on return, so the caller never sees the array the service
                // hands back through ref arrParams.
                Params = "";
                return retVal;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                // The retry sends the same arrParams and CommandText that were prepared before the
                // first attempt.
                retVal = this.appServer.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return retVal;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                retVal = this.appServer.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return retVal;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Data has to be an object array or DBNull, and DBNull is sent as { "" }. Any other value
        /// fails the cast below, which sits outside the try, so its InvalidCastException does not
        /// become a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrData;
            if (!(Data is DBNull))
            {
                arrData = (object[])Data;
            }
            else
            {
                arrData = new object[] { "" };
            }
            try
            {
                return this.appServer.AS_DataRequest(ProviderName, arrData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                // Only a lost connection is retried here. A timeout is reported with the fixed
                // Message text instead, and the same pattern holds for AS_GetProviderNames,
                // AS_GetParams and AS_RowRequest.
                this.InicializaServer();
                return this.appServer.AS_DataRequest(ProviderName, arrData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return this.appServer.AS_GetProviderNames();
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return this.appServer.AS_GetProviderNames();
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData travels in both directions, so whatever the service returns for it
                // replaces the caller's value.
                return this.appServer.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return this.appServer.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.appServer.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return this.appServer.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// Unlike the other provider calls, this one never reconnects: a lost connection is
        /// reported at once as a COMException carrying the original message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.appServer.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// The input is stored before the call, even when the login then fails, so a later
        /// InicializaServer replays whatever was passed in last.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                this.g_data_in = p_data_in;
                // p_data_in must be an object array. Otherwise the cast throws inside the try and
                // reaches the general clause, which passes on only the message, without the type
                // name.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT = null;
                int retVal = this.appServer.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return retVal;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                // A connection failure or a timeout is not thrown here. The method returns 0, sets
                // p_data_out to 0 and puts the exception text in p_txtError.
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (TimeoutException exception)
            {
                p_data_out = 0;
                p_txtError = exception.Message;
                return 0;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as { "" }, while any other non-array value fails the cast before
        /// the try and escapes as an InvalidCastException. This method does not reconnect: both a
        /// lost connection and a timeout end in a COMException carrying the fixed Message text.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataIn;
            if (pDataIN is DBNull)
            {
                dataIn = new object[] { "" };
            }
            else
            {
                dataIn = (object[])pDataIN;
            }
            try
            {
                object[] dataOut;
                int retVal = this.appServer.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;
                return retVal;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + exception.Message);
            }
        }

        /// <summary>
        /// This method does not reconnect, and neither do ActualizarSalidas,
        /// BuscarPathProgramaArreglo, GenerarRMT and AsignaEmpresa. In each of them a lost
        /// connection or a timeout becomes a COMException made of the type name, two spaces and the
        /// fixed Message text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.appServer.BuscarFechaServidor();
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                this.appServer.ActualizarSalidas(pStCodProg);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The cast is inside the try, so a non-array pArrPrograma comes back as a
                // COMException that names InvalidCastException.
                object[] arrPrograma = (object[])pArrPrograma;
                object[] dataOut = null;
                this.appServer.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out dataOut);
                pDataOUT = dataOut;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] dataIn = (object[])pDataIN;
                return this.appServer.GenerarRMT(dataIn);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Rebuilds the channel from the saved Set_Appserver values and replays the last
        /// ProgramLogin input on it. Because the contract requires sessions, the new channel is a
        /// new session, so the login runs there before the caller repeats its own request.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_valueA, this.g_valueB);
            // The outputs go into the g_data_out and g_Txterror fields and are not passed back to
            // any caller. If ProgramLogin has never run, g_data_in is null, and casting it gives a
            // null array.
            int loginResult = this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror);
            if (loginResult != 1)
            {
                // Only a login result of 1 counts as success. Any other value, the 0 of a refused
                // login or of one that failed on communication included, raises its error text as
                // a COMException, so the caller retries its own request only once logged in.
                throw new COMException(this.g_Txterror);
            }
        }

        /// <summary>
        /// Both values are kept so that InicializaServer can rebuild the channel later. Each call
        /// aborts the channel it replaces before it builds a new one.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            this.g_valueA = valueA;
            this.g_valueB = valueB;
            // Abort drops the old channel at once, without a closing exchange with the server that
            // could block or throw.
            if (this.appServer != null)
            {
                ((ServiceModel.IClientChannel)this.appServer).Abort();
            }
            // The Abort above and Dispose both cast this Channel to IClientChannel, so the object
            // it returns must implement that interface as well as IAppServerWcf.
            this.appServer = new KactusDiscovery.ServiceWrapper<IAppServerWcf>(valueA, valueB).Channel;
        }

        /// <summary>
        /// A faulted channel cannot be closed cleanly, so it is aborted. Any other channel is
        /// closed normally; if Close throws because the server does not answer, the channel is
        /// aborted before the exception goes on.
        /// </summary>
        public void Dispose()
        {
            // Before Set_Appserver has run there is no channel, so Dispose does nothing.
            if (this.appServer != null)
            {
                ServiceModel.IClientChannel channel = (ServiceModel.IClientChannel)this.appServer;
                if (channel.State == ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                try
                {
                    channel.Close();
                }
                catch (Exception)
                {
                    channel.Abort();
                    throw;
                }
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The cast is inside the try, so a non-array input is reported as a COMException.
                object[] dataIn = (object[])pDataIN;
                this.appServer.AsignaEmpresa(dataIn);
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + this.Message);
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }

        /// <summary>
        /// Like AS_ApplyUpdates and AS_GetRecords, this method retries once after InicializaServer
        /// on both a lost connection and a timeout. Each retry branch repeats the cast because
        /// dataIn is not definitely assigned when a catch block is entered.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] dataIn;
            object[] dataOut;
            int retVal;
            try
            {
                dataIn = (object[])pDataIN;
                retVal = this.appServer.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return retVal;
            }
            catch (ServiceModel.FaultException exception)
            {
                throw new COMException(exception.Message);
            }
            catch (ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                dataIn = (object[])pDataIN;
                retVal = this.appServer.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return retVal;
            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                dataIn = (object[])pDataIN;
                retVal = this.appServer.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return retVal;
            }
            catch (Exception exception)
            {
                throw new COMException(exception.GetType().FullName + "  " + exception.Message);
            }
        }
    }

    /// <summary>
    /// This is the COM interface for the members the class adds beside the provider calls. The AS_
    /// methods are not part of it, so COM clients reach them through the dual class interface.
    /// </summary>
    [ComVisible(true), Guid("D1F81FF8-D9E3-4465-86B6-87BFF8328586")]
    public interface IKNmPbeic
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
