/*
 * Connects a native caller to an OPC UA server. The caller passes UTF-16 strings, pointers to
 * request structures and a function pointer; this class opens a session, reads and writes node
 * values, and copies results into caller-owned buffers. Initialize or InitializeWithUserIdentity
 * must run first, because they set the address, locale and callback and create the session. Until
 * then m_bConnectedOnce makes ReadTags and WriteTags report -1 without calling the server. Results
 * go both to each request's pStatusCode and to the callback, and a keep-alive handler swaps in a
 * reconnected session when the server goes bad.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Opc.Ua.Client;
using Opc.Ua;
using Opc.Ua.Configuration;
using PanelExpressRequestUnit = UtilityBase.DefineBase.PanelExpressRequestUnit;

namespace OpcClient
{
    /// <summary>
    /// Public methods and the keep-alive and reconnect handlers all share m_session,
    /// m_bConnectedOnce and m_reconnectHandler. The handlers replace these fields after a
    /// connection exists, so a read or write uses whichever session is current when it reaches the
    /// server call.
    /// </summary>
    public class OpcClientRealTimeModeManager
    {
        #region Constructors
        /// <summary>
        /// Builds the client application instance only; no session is opened here. The
        /// configuration must be loaded before the certificate check and before the validator event
        /// is hooked, since both go through ApplicationConfiguration, which is null until the load
        /// assigns it.
        /// </summary>
        public OpcClientRealTimeModeManager ()
        {
            m_application = new ApplicationInstance();
            m_application.ApplicationType = ApplicationType.Client;
            m_application.ConfigSectionName = "NEO OPC UA Client";

            // load the application configuration.
            m_application.ApplicationConfiguration = InitOpcProvider.LoadClientConfigFromResource(m_application.ApplicationType, null, true);

            // check the application certificate.
            m_application.CheckApplicationInstanceCertificate(true, 0);
            // Attaches the handler held in m_CertificateValidation to the configuration's
            // certificate validator, so that field is read once here and later changes to it have
            // no effect.
            m_application.ApplicationConfiguration.CertificateValidator.CertificateValidation += m_CertificateValidation;
            // Gives each instance a session name made of a fixed prefix and the construction time
            // as hours, minutes and seconds, so a manager created at 14:05:33 ends with
            // "14-05-33". CreateNewSession falls back to the configured application name only when
            // this string is empty.
            m_sSessionName = "NEO-Client" + System.DateTime.Now.ToString("HH-mm-ss");
        }

        /// <summary>
        /// Anonymous connect. The address must be set before Connect2Server, because
        /// CreateNewSession reads m_sServerAddress to select the endpoint. m_UsrId stays as it was,
        /// so after an earlier InitializeWithUserIdentity call on the same instance the old
        /// identity is still used.
        /// </summary>
        public void Initialize(IntPtr pOpcServerAddress, IntPtr pCaller, IntPtr pLocale, IntPtr pCallback)
        {
            // The address is read as a UTF-16 string, so the native side must pass a
            // wide-character string.
            m_sServerAddress = Marshal.PtrToStringUni(pOpcServerAddress);
            InitializeLocaleString(pLocale);
            Connect2Server(pCaller, pCallback);
        }

        /// <summary>
        /// Same sequence as Initialize, but it stores a user name and password identity first.
        /// Because m_UsrId is then non-null, CreateNewSession asks endpoint selection for a secured
        /// endpoint even when m_bUseSecurity is false.
        /// </summary>
        public void InitializeWithUserIdentity(IntPtr pOpcServerAddress, IntPtr pUsername, IntPtr pPassword, IntPtr pCaller, IntPtr pLocale, IntPtr pCallback)
        {
            m_sServerAddress = Marshal.PtrToStringUni(pOpcServerAddress);
            // User name and password are read as ANSI strings, unlike the address and locale,
            // which are read as UTF-16.
            string username = Marshal.PtrToStringAnsi(pUsername);
            string password = Marshal.PtrToStringAnsi(pPassword);
            
            m_UsrId = new UserIdentity(username, password);
            InitializeLocaleString(pLocale);
            Connect2Server(pCaller, pCallback);
        }


        /// <summary>
        /// Returns 1 after a session is created and -1 on any exception. In both cases the callback
        /// is also called with action type 2 and status 1 or -1, and pCaller is passed as both the
        /// result pointer and the caller pointer.
        /// </summary>
        public int Connect2Server(IntPtr pCaller, IntPtr pCallback)
        {
            int iConnectStatusCode = 0;

            try
            {
                // Assign the delegate of the function that will process data changes
                _notifyPvCallBack = Marshal.GetDelegateForFunctionPointer(pCallback, typeof(NotifyPvCallback)) as NotifyPvCallback;

                CreateNewSession();

                iConnectStatusCode = 1;
                NotifyPanelExpress(pCaller, 2, iConnectStatusCode, pCaller);
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                iConnectStatusCode = -1;
                NotifyPanelExpress(pCaller, 2, -1, pCaller);
                return -1;
            }
        }//End of connect

        /// <summary>
        /// CloseSession always sets m_session to null unless Session.Close throws, which propagates
        /// out of this method. So the result is 1 after a normal close, and the 0 branch is reached
        /// only if the field is set again by a reconnect between the two statements.
        /// </summary>
        public int DisconnectFromServer()
        {
            CloseSession();
            if (m_session == null)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 after a batched read, 0 when no session has been created yet, and -1 on an
        /// exception. Each request's status ends up at its pStatusCode: 0 for a good value, -3 for
        /// bad, -5 for uncertain, -6, -7 or -1000000 for type problems, and -9999 on failure.
        /// </summary>
        public int ReadTags(IntPtr pRequests, int iRequestCount, IntPtr pCaller, IntPtr pCallback)
        {
            int iErrorCode = 0;
            List<PanelExpressRequestUnit> requests = new List<PanelExpressRequestUnit>();

            try
            {
                // pRequests is a native array of iRequestCount pointers to request structures. If
                // unpacking fails the list comes back empty.
                requests = MarshalRequestFromPanelExpress(pRequests, iRequestCount);
                // Without a session, every request gets status -1 and the method returns 0 before
                // any server call, so the caller's buffers keep their old contents.
                if (!m_bConnectedOnce)
                {
                    for (int i = 0; i < iRequestCount; i++)
                    {
                        PanelExpressRequestUnit unit = requests[i];
                        unit.iStatusCode = -1;
                        Marshal.WriteInt32(unit.pStatusCode, unit.iStatusCode);
                    }
                    return 0;
                }

                // ReadValueIds are added in request order. The server returns results in the same
                // order, which lets the loops below pair values[idx] with requests[idx].
                ReadValueIdCollection nodesToRead = new ReadValueIdCollection();
                for (int idx = 0; idx < iRequestCount; idx++)
                {
                    PanelExpressRequestUnit request = requests[idx];

                    // With m_bUseNumericRange off, the ReadValueId carries no index range and the
                    // whole array is read. With it on, only the requested slice is read, for
                    // example "3:4" for two elements starting at index 3 of a 1-D tag.
                    ReadValueId valueId = BuildReadValueId(request, ref iErrorCode);
                    nodesToRead.Add(valueId);
                }

                // read the current value.
                DataValueCollection values = null;
                DiagnosticInfoCollection diagnosticInfos = null;
                // One Read call covers the whole batch. The max age of 0 asks the server for
                // current values, and no timestamps are requested because only value and status
                // are copied back.
                m_session.Read(null, 0, TimestampsToReturn.Neither, nodesToRead, out values, out diagnosticInfos);
                // validate the results.
                ClientBase.ValidateResponse(values, nodesToRead);
                // ClientBase.ValidateResponse throws when the result count does not match the
                // request count, so a short response ends in the catch block and every status
                // becomes -9999.
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToRead);
                // verify each item staus code and value returned

                for (int idx = 0; idx < values.Count; idx++)
                {
                    PanelExpressRequestUnit request = requests[idx];

                    // This raw status code is only a starting value. SetReadValue2Buffer resets
                    // iErrorCode and derives its own status from the DataValue.
                    iErrorCode = (int)values[idx].StatusCode.Code;
                    DataValue valueReadBack = values[idx];
                    // Copies the value into request.pBuf and sets request.iStatusCode. The next
                    // loop writes that status out and notifies the caller.
                    SetReadValue2Buffer(request, valueReadBack, ref iErrorCode);
                }

                // Statuses are written and callbacks made in a second pass, after every buffer has
                // been filled. The callback uses action type 0 and the request's own buffer as the
                // result pointer, one call per request.
                for (int idx = 0; idx < iRequestCount; idx++)
                {
                    PanelExpressRequestUnit request = requests[idx];
                    Marshal.WriteInt32(request.pStatusCode, request.iStatusCode);
                    NotifyPanelExpress(request.pBuf, 0, request.iStatusCode, pCaller);
                }

                return 1;
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                // On failure every unpacked request gets -9999, but only a single callback is
                // made, with the first request's buffer, action type 2 and status -1. When
                // unpacking produced no requests, no callback is made at all.
                for (int i = 0; i < requests.Count; i++)
                {
                    PanelExpressRequestUnit unit = requests[i];
                    Marshal.WriteInt32(unit.pStatusCode, -9999);
                }

                if (requests.Count > 0)
                {
                    PanelExpressRequestUnit unit1 = requests[0];
                    NotifyPanelExpress(unit1.pBuf, 2, -1, pCaller);
                }

                return -1;
            }
        }//End of ReadTags

        /// <summary>
        /// Chooses the write strategy from m_bUseNumericRange. With the flag on, elements are
        /// written in place through an index range. With it off, arrays are read, patched and
        /// written whole. Both paths return 1 on success, 0 when nothing was written and -1 on an
        /// exception.
        /// </summary>
        public int WriteTags(IntPtr pRequests, int iRequestCount, IntPtr pCaller, IntPtr pCallback)
        {
            if (m_bUseNumericRange)
            {
                return WriteTagsUsingNumericRange(pRequests, iRequestCount, pCaller, pCallback);
            }
            return WriteTagsNeedsReadBackFirstIfArray(pRequests, iRequestCount, pCaller, pCallback);
        }

        /// <summary>
        /// Writes array elements by reading the whole array back from the server first,
        /// replacing the requested elements and writing the complete array again.
        /// Scalar requests are passed on to a regular write.
        /// </summary>
        private int WriteTagsNeedsReadBackFirstIfArray(IntPtr pRequests, int iRequestCount, IntPtr pCaller, IntPtr pCallback)
        {
            // The status codes written here follow the same scheme as ReadTags, with 0 for a
            // successful write.
            int iErrorCode = 0;
            List<PanelExpressRequestUnit> requests = new List<PanelExpressRequestUnit>();

            // The request block is an array of pointers, so IntPtr.Add(pRequests, idx *
            // IntPtr.Size) addresses the idx-th pointer slot and each recursive call handles
            // exactly one request. Math.Min keeps the worst result: three requests returning 1, 0
            // and 1 give 0, and any -1 gives -1.
            if (iRequestCount > 1)
            {
                // Each request is written on its own, so every one gets its status.
                int iResult = 1;
                for (int idx = 0; idx < iRequestCount; idx++)
                    iResult = Math.Min(iResult, WriteTagsNeedsReadBackFirstIfArray(IntPtr.Add(pRequests, idx * IntPtr.Size), 1, pCaller, pCallback));
                return iResult;
            }

            try
            {
                requests = MarshalRequestFromPanelExpress(pRequests, iRequestCount);

                // Without a session, the single request gets status -1 and 0 is returned before
                // any server call.
                if (!m_bConnectedOnce)
                {
                    PanelExpressRequestUnit unit = requests[0];
                    unit.iStatusCode = -1;
                    Marshal.WriteInt32(unit.pStatusCode, unit.iStatusCode);
                    return 0;
                }

                PanelExpressRequestUnit request = requests[0];
                int i = 0;  
                // A numeric scalar (dimension 0, strType 0) needs no read-back and goes through
                // the range-based path. With m_bUseNumericRange off, BuildNumericRange returns an
                // empty range for dimension 0, so it becomes a plain write of the whole value.
                if (request.iDimension == 0 && request.strType == 0)  // only write array needs to do the read back issue
                {
                    //This is a non-array(scalar) tag, a regular write is sufficient"
                    return WriteTagsUsingNumericRange(pRequests, iRequestCount, pCaller, pCallback);
                }

                DataValue valueReadBack;

                DataValueCollection results = null;
                DiagnosticInfoCollection diagnosticInfos = null;

                // Numeric arrays and string arrays read the current value first, so elements
                // outside the requested slice keep their server values. A scalar string (strType
                // non-zero, dimension 0) skips the read and merges into an empty DataValue,
                // because the new string replaces the whole value.
                if (request.strType == 0 || request.iDimension > 0)
                {
                    ReadValueIdCollection nodesToRead = new ReadValueIdCollection();
                    // This path runs only when m_bUseNumericRange is false, so BuildNumericRange
                    // gives an empty range and the whole array is read, which the element offsets
                    // applied later depend on.
                    ReadValueId valueId = BuildReadValueId(request, ref iErrorCode);
                    nodesToRead.Add(valueId);
                    m_session.Read(null, 0, TimestampsToReturn.Neither, nodesToRead, out results, out diagnosticInfos);
                    ClientBase.ValidateResponse(results, nodesToRead);
                    ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToRead);

                    request = requests[0];
                    iErrorCode = (int)results[0].StatusCode.Code;
                    valueReadBack = results[0];
                }
                else
                {
                    valueReadBack = new DataValue();
                }

                // Merges the caller's buffer into the value just read. The third argument is the
                // local i, so the status from results[0] held in iErrorCode is not passed in; the
                // merge sets request.iStatusCode from the read value itself.
                object objValue2Write = GetWriteValueFromReadValuesOfArray(request, valueReadBack, ref i);
                // A null merge result means a bad read status, an unknown or unsupported type, or
                // an unsupported dimension. The status set during the merge is reported and 0 is
                // returned with nothing written.
                if (objValue2Write == null)
                {
                    Marshal.WriteInt32(request.pStatusCode, request.iStatusCode);
                    return 0;
                }

                // Issue Write
                WriteValueCollection valuesToWrite = new WriteValueCollection();

                WriteValue valueToWrite = new WriteValue();
                
                NodeId nodeId = BuildNodeId(request);
                valueToWrite.NodeId = nodeId;
                valueToWrite.AttributeId = Attributes.Value;
                // The write always sends the complete value with an empty range, because the array
                // has already been patched locally.
                valueToWrite.ParsedIndexRange = NumericRange.Empty; //always use ParsedIndexRange instead of "indexRange"

                // Utils.Clone gives the write request its own copy of the merged value.
                valueToWrite.Value.Value = Utils.Clone(objValue2Write);  
                valueToWrite.Value.StatusCode = 0;

                valuesToWrite.Add(valueToWrite);

                StatusCodeCollection WriteResults = null;
                // One Write call with a single item; ValidateResponse throws on a count mismatch,
                // which leads to -9999 in the catch block.
                m_session.Write(null, valuesToWrite, out WriteResults, out diagnosticInfos);

                // Validate Write Results
                ClientBase.ValidateResponse(WriteResults, valuesToWrite);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, valuesToWrite); 

                // Status 0 is set once the call and its validation succeed; the per-item status
                // code in WriteResults is not inspected on this path. The caller is notified with
                // action type 2 and its own buffer.
                request.iStatusCode = 0;
                Marshal.WriteInt32(request.pStatusCode, request.iStatusCode);

                NotifyPanelExpress(request.pBuf, 2, request.iStatusCode, pCaller);
                return 1;
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                // On an exception the single request gets -9999 and a callback with action type 2
                // and status -1, provided it was unpacked before the failure.
                if (requests.Count > 0)
                {
                    PanelExpressRequestUnit unit = requests[0];
                    Marshal.WriteInt32(unit.pStatusCode, -9999);
                    NotifyPanelExpress(unit.pBuf, 2, -1, pCaller);
                }
                return -1;
            }
        }

        /// <summary>
        /// Sends the whole batch in one Write call. Each item carries its own index range when
        /// m_bUseNumericRange is on and the request covers part of an array, for example "3:4" or
        /// "3". Without a range, the whole value is written.
        /// </summary>
        private int WriteTagsUsingNumericRange(IntPtr pRequests, int iRequestCount, IntPtr pCaller, IntPtr pCallback)
        {
            int iErrorCode = 0;
            List<PanelExpressRequestUnit> requests = new List<PanelExpressRequestUnit>();
            try
            {
                requests = MarshalRequestFromPanelExpress(pRequests, iRequestCount);

                // Without a session, every request gets -1 and the method returns 0 without
                // contacting the server.
                if (!m_bConnectedOnce)
                {
                    for (int i = 0; i < iRequestCount; i++)
                    {
                        PanelExpressRequestUnit unit = requests[i];
                        unit.iStatusCode = -1;
                        Marshal.WriteInt32(unit.pStatusCode, unit.iStatusCode);
                    }
                    return 0;
                }

                WriteValueCollection valuesToWrite = new WriteValueCollection();
                for (int i = 0; i < iRequestCount; i++)
                {
                    PanelExpressRequestUnit request = requests[i];
                    // BuildWriteValue returns null when the caller's buffer cannot be turned into
                    // a value, for example for an unknown tag data type code. This check is
                    // all-or-nothing for the batch.
                    WriteValue valueToWrite = BuildWriteValue(request, ref iErrorCode);
                    if (valueToWrite == null)
                    {
                        // Nothing of the batch is written.
                        foreach (PanelExpressRequestUnit unit in requests)
                            Marshal.WriteInt32(unit.pStatusCode, -1);
                        return 0;
                    }
                    valuesToWrite.Add(valueToWrite);
                }
                
                StatusCodeCollection WriteResults = null;
                DiagnosticInfoCollection diagnosticInfos = null;

                // The items in valuesToWrite are in request order, so WriteResults[i] below
                // belongs to requests[i].
                m_session.Write(null, valuesToWrite, out WriteResults, out diagnosticInfos);

                // validate the response.
                ClientBase.ValidateResponse(WriteResults, valuesToWrite);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, valuesToWrite);

                // A result counts as success when it is not bad, so uncertain results are also
                // reported as 0. A bad result sets -1 and opens a blocking message box with the
                // status text before the loop continues.
                for (int i = 0; i < WriteResults.Count; i++)
                {
                    PanelExpressRequestUnit request = requests[i];
                    if (StatusCode.IsNotBad(WriteResults[i]))
                    {
                        request.iStatusCode = 0;
                    }
                    else
                    {
                        request.iStatusCode = -1;
                        MessageBox.Show("Failed", WriteResults[i].ToString());
                    }
                }

                // Both branches write the same value, so each request's pStatusCode simply
                // receives the status chosen above.
                for (int i = 0; i < iRequestCount; i++)
                {
                    PanelExpressRequestUnit request = requests[i];
                    if (iErrorCode != 0)
                    {
                        Marshal.WriteInt32(request.pStatusCode, request.iStatusCode);
                    }
                    else
                    {
                        Marshal.WriteInt32(request.pStatusCode, request.iStatusCode);
                    }
                }

                return 1;
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                // Unlike the read and read-back paths, a failed batch here makes one callback per
                // request, with action type 1 and status -1, after that request's status has been
                // set to -9999.
                for (int i = 0; i < requests.Count; i++)
                {
                    PanelExpressRequestUnit unit = requests[i];
                    Marshal.WriteInt32(unit.pStatusCode, -9999);

                    NotifyPanelExpress(unit.pBuf, 1, -1, pCaller);
                }
                return -1;
            }
        }
        #endregion //End of Public method

        #region OPC Connection
        /// <summary>
        /// Any earlier session and reconnect handler are closed first, so at most one session
        /// exists. Endpoint selection asks for a secured endpoint when security is enabled or a
        /// user identity is set. The session is created with a 60000 ms timeout, the stored
        /// identity and the current locale.
        /// </summary>
        private void CreateNewSession()
        {
            CloseSession();
            if (m_application.ApplicationConfiguration == null)
            {
                throw new ArgumentNullException("m_configuration");
            }

            // ClientUtils.SelectEndpoint contacts the server at m_sServerAddress to pick an
            // endpoint, so an unreachable address throws here and Connect2Server reports -1.
            EndpointDescription selEndpoint = ClientUtils.SelectEndpoint(m_application.ApplicationConfiguration, m_sServerAddress, m_bUseSecurity || m_UsrId != null);
            EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(m_application.ApplicationConfiguration);
            ConfiguredEndpoint endpoint = new ConfiguredEndpoint(null, selEndpoint, endpointConfiguration);

            // The two false arguments mean the endpoint is not updated before connecting and the
            // server certificate's domain is not checked. Session.Create throws rather than
            // returning null on failure, so reaching the next line means a session exists.
            m_session = Session.Create(
                                m_application.ApplicationConfiguration,
                                endpoint,
                                false,
                                false,
                                (String.IsNullOrEmpty(m_sSessionName)) ? m_application.ApplicationConfiguration.ApplicationName : m_sSessionName,
                                60000,
                                m_UsrId,
                                PreferredLocales);

            // Keep-alive events from this session drive the reconnect logic in Session_KeepAlive.
            // A replacement session created by the reconnect handler is adopted without this line
            // running again.
            m_session.KeepAlive += new KeepAliveEventHandler(Session_KeepAlive);

            if (m_session != null)
            {
                // Setting this flag is what allows ReadTags and WriteTags to reach the server.
                m_bConnectedOnce = true;
            }
            else
            {
                m_bConnectedOnce = false;
            }
        }

        /// <summary>
        /// Runs when SessionReconnectHandler finishes. Only the current handler is honored: a
        /// callback from a handler that CloseSession has already disposed and replaced is ignored.
        /// </summary>
        private void Server_ReconnectComplete(object sender, EventArgs e)
        {
            try
            {
                // ignore callbacks from discarded objects.
                if (!Object.ReferenceEquals(sender, m_reconnectHandler))
                {
                    return;
                }

                // The handler's session replaces m_session, and the handler is disposed and
                // cleared. This lets a later keep-alive failure start a fresh reconnect.
                m_session = m_reconnectHandler.Session;
                m_reconnectHandler.Dispose();
                m_reconnectHandler = null;

                if (m_session != null)
                {
                    // The preferred locale is sent again to the reconnected session. The connected
                    // flag is set only when the handler produced a session.
                    SetLocale();
                    m_bConnectedOnce = true;
                }
                else
                {
                    m_bConnectedOnce = false;
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Watches the session's keep-alive status. When the status is bad, it blocks reads and
        /// writes by clearing m_bConnectedOnce and starts a reconnect, unless m_reconnectPeriod is
        /// zero or negative, in which case the session simply stays marked as disconnected.
        /// </summary>
        private void Session_KeepAlive(Session session, KeepAliveEventArgs e)
        {
            try
            {
                // check for events from discarded sessions.
                if (!Object.ReferenceEquals(session, m_session))
                {
                    return;
                }

                // reconnect the session on communication error.
                if (ServiceResult.IsBad(e.Status))
                {
                    m_bConnectedOnce = false;
                    if (m_reconnectPeriod <= 0)
                    {
                        m_bConnectedOnce = false;
                        return;
                    }

                    // A reconnect already in progress is not started a second time. The period of
                    // m_reconnectPeriod milliseconds (100 by default) sets how often the handler
                    // retries, and Server_ReconnectComplete is called when it finishes.
                    if (m_reconnectHandler == null)
                    {
                        m_reconnectHandler = new SessionReconnectHandler();
                        m_reconnectHandler.BeginReconnect(m_session, m_reconnectPeriod, Server_ReconnectComplete);
                        m_bConnectedOnce = false;
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Disposes any pending reconnect first, so it cannot hand back a session after this one is
        /// closed. It then closes the session with a 2000 ms timeout and always leaves the manager
        /// marked as not connected. Calling it when nothing is open only clears the flag.
        /// </summary>
        private void CloseSession()
        {
            if (m_reconnectHandler != null)
            {
                m_reconnectHandler.Dispose();
                m_reconnectHandler = null;
            }

            if (m_session != null)
            {
                m_session.Close(2000);
                m_session = null;
            }

            m_bConnectedOnce = false;
        }
        #endregion

        #region Callback Helper
        /// <summary>
        /// Calls the caller's function pointer if one has been registered, so results are silently
        /// not reported before Connect2Server has stored it. An exception from the callback is
        /// shown in a message box instead of being passed back into the read or write that
        /// triggered it.
        /// </summary>
        private void NotifyPanelExpress(IntPtr pResult, int iActionType, int iStatusCode, IntPtr pCaller)
        {
            try
            {
                if (_notifyPvCallBack != null)
                {
                    _notifyPvCallBack(pResult, iActionType, iStatusCode, pCaller);
                }
            }
            catch (System.Exception e)
            {
                MessageBox.Show(e.Message, "error occurred in callback");
            }

        }
        #endregion

        #region Utility Functions for the Client Helper Functions

        /// <summary>
        /// Bool2Byte gives 1 for true and 0 for false. Byte2Bool treats any non-zero byte as true,
        /// so a buffer byte of 2 is written to the server as true.
        /// </summary>
        private byte Bool2Byte(bool value) { return Convert.ToByte(value); }
        private bool Byte2Bool(byte value) { return Convert.ToBoolean(value); }

        /// <summary>
        /// These casts reinterpret the bits at the same width without range checks, so a short of
        /// -1 becomes the ushort 65535 and a uint of 4294967295 becomes the int -1.
        /// </summary>
        private byte SByte2Byte(sbyte value) { return (byte)value; }
        private sbyte Byte2SByte(byte value) { return (sbyte)value; }

        private ushort Short2UShort(short value) { return (UInt16)value; }
        private short UShort2Short(ushort value) { return (Int16)value; }

        private Int32 UInt32ToInt32(uint value) { return (Int32)value; }
        private uint Int32ToUInt32(Int32 value) { return (uint)value; }

        /// <summary>
        /// Unlike the casts above, Convert.ToUInt64 throws OverflowException for negative input. In
        /// ConvertValue2Write that exception is caught and the value becomes null, so the write is
        /// not made.
        /// </summary>
        private ulong Int64ToUInt64(Int64 value) { return Convert.ToUInt64(value); }

        /// <summary>
        /// A zero pointer keeps the current m_locale, which starts as "en-CA". An empty string from
        /// the caller is replaced by "en-CA", so m_locale is never left empty by this method.
        /// </summary>
        private void InitializeLocaleString(IntPtr pLocale)
        {
            if (pLocale != System.IntPtr.Zero)
            {
                m_locale = Marshal.PtrToStringUni(pLocale);
            }

            if (m_locale == "" || m_locale == string.Empty)
            {
                m_locale = "en-CA";
            }
        }

        /// <summary>
        /// Sends the current locale as the session's only preferred locale. With no session, it
        /// does nothing.
        /// </summary>
        private void SetLocale()
        {

            if (m_session != null)
            {
                m_session.ChangePreferredLocales(new StringCollection(new string[] { m_locale }));
            }
        }//End of SetLocale

        /// <summary>
        /// Returns a new single-element array on every read, holding the locale at the moment
        /// CreateNewSession runs.
        /// </summary>
        private string[] PreferredLocales
        {
            get { return new string[] { m_locale }; }
        }
        #endregion

        #region Client Helper Functions
        /// <summary>
        /// Copies the values to write from the request buffer into the array read back from the server
        /// </summary>
        /// <param name="request">status code needs to be assigned</param>
        /// <param name="valueReadBack">valueReadBack</param>
        /// <param name="iErrorCode">error code</param>
        /// <returns>object</returns>
        private object GetWriteValueFromReadValuesOfArray(PanelExpressRequestUnit request, DataValue valueReadBack, ref int iErrorCode)
        {
            // On any null return, the caller reports request.iStatusCode and skips the write.
            object objValue2Write = null;

            try
            {

                BuiltInType builtInType;
                objValue2Write = null;
                iErrorCode = 0;

                // For numeric tags the read status is turned into a status code by checks whose
                // order decides the result. Good ends at 0. Uncertain passes through 0 and -3 and
                // ends at -5. Bad passes through -1 and ends at -3, because IsNotGood runs after
                // IsBad. Any negative status stops the merge.
                if (request.strType == 0)
                {

                    if (StatusCode.IsBad(valueReadBack.StatusCode))
                    {
                        iErrorCode = -1;
                    }
                    if (StatusCode.IsNotBad(valueReadBack.StatusCode))
                    {
                        iErrorCode = 0;
                    }
                    if (StatusCode.IsNotGood(valueReadBack.StatusCode))
                    {
                        iErrorCode = -3;
                    }
                    if (StatusCode.IsUncertain(valueReadBack.StatusCode))
                    {
                        iErrorCode = -5;
                    }

                    request.iStatusCode = iErrorCode;

                    if (request.iStatusCode < 0)
                    {
                        return null;
                    }

                    objValue2Write = valueReadBack.Value;
                    TypeInfo valueTypeInfo = TypeInfo.Construct(objValue2Write);
                    builtInType = valueTypeInfo.BuiltInType;
                }
                else
                {
                    // For string tags the element type comes from strType, not from the server
                    // value: 1 means ByteString and any other non-zero value means String. This
                    // also lets the scalar string path pass an empty DataValue.
                    if (request.strType == 1)
                    {
                        builtInType = BuiltInType.ByteString;
                    }
                    else
                    {
                        builtInType = BuiltInType.String;
                    }
                    objValue2Write = valueReadBack.Value;
                }

                if (builtInType == BuiltInType.Null) // Can not find the DataType in server
                {
                    request.iStatusCode = -6;
                    return null;
                }

                int iNumOfElement = 1;
                int iStartingIdx = 0;

                // The element count comes from the byte length for codes 9, 10 and 11 (divided by
                // 4) and is the length itself for all others. The start is the row-major flat
                // index of the requested first element.
                iNumOfElement = GetNumberOfUnitsFromDataLength(request.iTagDataType, request.iLength);
                iStartingIdx = GetStartingIndexFromArray(request);

                switch (builtInType)
                {
                    case BuiltInType.Boolean:
                        {
                            // A multi-dimensional server value arrives as a Matrix whose Elements
                            // array is flat. Marshal.Copy then overwrites iNumOfElement elements
                            // starting at iStartingIdx with the caller's data, and the rest keep
                            // the server's values. For example, a 10-element Int32 array with
                            // start 3 and length 2 gets buffer elements 0 and 1 at indices 3 and
                            // 4.
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                // Booleans are copied through a byte array because Marshal.Copy
                                // has no bool overload. Each native byte becomes one element, and
                                // a non-zero byte becomes true.
                                byte[] bArr = Array.ConvertAll<bool, byte>(obj.Elements as bool[], new Converter<bool, byte>(Bool2Byte));
                                Marshal.Copy(request.pBuf, bArr, iStartingIdx, iNumOfElement);
                                return Array.ConvertAll<byte, bool>(bArr, new Converter<byte, bool>(Byte2Bool));
                            }
                            else
                            {
                                byte[] bArr = Array.ConvertAll<bool, byte>(objValue2Write as bool[], new Converter<bool, byte>(Bool2Byte));
                                Marshal.Copy(request.pBuf, bArr, iStartingIdx, iNumOfElement);
                                return Array.ConvertAll<byte, bool>(bArr, new Converter<byte, bool>(Byte2Bool));
                            }
                        }

                    case BuiltInType.Byte:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                char[] cArr = obj.Elements as char[];
                                Marshal.Copy(request.pBuf, cArr, iStartingIdx, iNumOfElement);
                                return cArr;
                            }
                            else
                            {
                                char[] cArr = objValue2Write as char[];
                                Marshal.Copy(request.pBuf, cArr, iStartingIdx, iNumOfElement);
                                return cArr;
                            }
                        }

                    case BuiltInType.SByte:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                byte[] btArr = obj.Elements as byte[];
                                Marshal.Copy(request.pBuf, btArr, iStartingIdx, iNumOfElement);
                                return btArr;
                            }
                            else
                            {
                                byte[] btArr = objValue2Write as byte[];
                                Marshal.Copy(request.pBuf, btArr, iStartingIdx, iNumOfElement);
                                return btArr;
                            }
                        }
                    case BuiltInType.UInt16:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                short[] sArr = obj.Elements as short[];
                                Marshal.Copy(request.pBuf, sArr, iStartingIdx, iNumOfElement);
                                return sArr;
                            }
                            else
                            {
                                short[] sArr = objValue2Write as short[];
                                Marshal.Copy(request.pBuf, sArr, iStartingIdx, iNumOfElement);
                                return sArr;
                            }
                        }
                    case BuiltInType.Int16:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                short[] sArr = obj.Elements as short[];
                                Marshal.Copy(request.pBuf, sArr, iStartingIdx, iNumOfElement);
                                return sArr;
                            }
                            else
                            {
                                short[] sArr = objValue2Write as short[];
                                Marshal.Copy(request.pBuf, sArr, iStartingIdx, iNumOfElement);
                                return sArr;
                            }
                        }
                    case BuiltInType.UInt32:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                int[] iArr = obj.Elements as int[];
                                Marshal.Copy(request.pBuf, iArr, iStartingIdx, iNumOfElement);
                                return iArr;
                            }
                            else
                            {
                                int[] iArr = objValue2Write as int[];
                                Marshal.Copy(request.pBuf, iArr, iStartingIdx, iNumOfElement);
                                return iArr;
                            }
                        }
                    case BuiltInType.Int32:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                int[] iArr = obj.Elements as int[];
                                Marshal.Copy(request.pBuf, iArr, iStartingIdx, iNumOfElement);
                                return iArr;
                            }
                            else
                            {
                                int[] iArr = objValue2Write as int[];
                                Marshal.Copy(request.pBuf, iArr, iStartingIdx, iNumOfElement);
                                return iArr;
                            }
                        }
                    case BuiltInType.Float:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                float[] fArr = obj.Elements as float[];
                                Marshal.Copy(request.pBuf, fArr, iStartingIdx, iNumOfElement);
                                return fArr;
                            }
                            else
                            {
                                float[] fArr = objValue2Write as float[];
                                Marshal.Copy(request.pBuf, fArr, iStartingIdx, iNumOfElement);
                                return fArr;
                            }
                        }
                    case BuiltInType.UInt64:
                    case BuiltInType.UInteger:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                long[] lArr = obj.Elements as long[];
                                Marshal.Copy(request.pBuf, lArr, iStartingIdx, iNumOfElement);
                                return lArr;
                            }
                            else
                            {
                                long[] lArr = objValue2Write as long[];
                                Marshal.Copy(request.pBuf, lArr, iStartingIdx, iNumOfElement);
                                return lArr;
                            }
                        }
                    case BuiltInType.Int64:
                    case BuiltInType.Integer:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                long[] lArr = obj.Elements as long[];
                                Marshal.Copy(request.pBuf, lArr, iStartingIdx, iNumOfElement);
                                return lArr;
                            }
                            else
                            {
                                long[] lArr = objValue2Write as long[];
                                Marshal.Copy(request.pBuf, lArr, iStartingIdx, iNumOfElement);
                                return lArr;
                            }
                        }

                    case BuiltInType.Double:
                    case BuiltInType.Number:
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                double[] dArr = obj.Elements as double[];
                                Marshal.Copy(request.pBuf, dArr, iStartingIdx, iNumOfElement);
                                return dArr;
                            }
                            else
                            {
                                double[] ddArr = (double[])objValue2Write;
                                Marshal.Copy(request.pBuf, ddArr, iStartingIdx, iNumOfElement);
                                return ddArr;
                            }
                        }
                    case BuiltInType.ByteString:
                        {
                            // For a scalar ByteString, strLength ANSI characters are read from the
                            // buffer and stored as their UTF-8 bytes, replacing the whole value
                            // without using the read result.
                            if (request.iDimension == 0) // this is assumed to be Compound Structure : type to be verified
                            {                            // this value storage is different from the other char arrays
                                string LOB = Marshal.PtrToStringAnsi(request.pBuf, request.strLength);
                                byte[] bLOB = System.Text.Encoding.UTF8.GetBytes(LOB);

                                return bLOB;
                            }

                            if (objValue2Write != null)
                            {
                                byte[][] aByte;
                                if (objValue2Write.GetType() == typeof(Matrix))
                                {
                                    Matrix obj = (Matrix)objValue2Write;
                                    aByte = obj.Elements as byte[][];
                                }
                                else
                                {
                                    aByte = objValue2Write as byte[][];
                                }

                                byte[][] strByte = new byte[aByte.Length][];

                                // For a 1-D ByteString array, a new jagged array of the server's
                                // length is built. Only indices below arrayRange0 are filled, and
                                // only when strLength is positive. The element at arrayStartIdx0
                                // gets the new text plus one zero byte; every other element is a
                                // copy of the server's element in a buffer of iLength bytes.
                                switch (request.iDimension)
                                {
                                    case 1:
                                        for (int i = 0; i < request.arrayRange0; i++)
                                        {
                                            if (request.strLength > 0)
                                            {
                                                if (i == request.arrayStartIdx0)
                                                {

                                                    string strValue = Marshal.PtrToStringAnsi(request.pBuf, request.strLength);
                                                    byte[] bytevalue = System.Text.Encoding.UTF8.GetBytes(strValue);//Clear Text

                                                    strByte[i] = new byte[bytevalue.Length + 1];
                                                    for (int idx = 0; idx < bytevalue.Length; idx++)
                                                    {
                                                        strByte[i][idx] = bytevalue[idx];
                                                    }
                                                    // put NULL at end since C++ will copy that many bytes
                                                    strByte[i][bytevalue.Length] = 0;
                                                }
                                                else
                                                {
                                                    strByte[i] = new byte[request.iLength];
                                                    Array.Copy(aByte[i], strByte[i], aByte[i].Length);
                                                }
                                            }
                                        }

                                        return strByte;

                                    case 2:
                                        // Two-dimensional ByteString arrays are not merged; the
                                        // null result stops the write.
                                        return null;

                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                return null;
                            }
                            return null;
                        }
                    case BuiltInType.String:
                        {
                            // For a scalar String, strLength UTF-16 characters are read from the
                            // buffer and become the whole new value.
                            if (request.iDimension == 0)
                            {
                                string LOB = Marshal.PtrToStringUni(request.pBuf, request.strLength);

                                return LOB;
                            }

                            if (objValue2Write != null)
                            {
                                string[] aString;
                                if (objValue2Write.GetType() == typeof(Matrix))
                                {
                                    Matrix obj = (Matrix)objValue2Write;
                                    aString = obj.Elements as string[];
                                }
                                else
                                {
                                    aString = objValue2Write as string[];
                                }

                                // For a 1-D String array, the server's array is patched at
                                // arrayStartIdx0 and returned at once. When strLength is zero or
                                // the start index is not below arrayRange0, the result is null and
                                // nothing is written. With a dimension other than 1 or 2, the
                                // server's array is returned unchanged.
                                switch (request.iDimension)
                                {
                                    case 1:
                                        for (int i = 0; i < request.arrayRange0; i++)
                                        {
                                            if (request.strLength > 0 && i == request.arrayStartIdx0)
                                            {
                                                string strValue = Marshal.PtrToStringUni(request.pBuf, request.strLength);
                                                aString[i] = strValue;
                                                return aString;
                                            }
                                        }
                                        return null;

                                    case 2:
                                        return null;

                                    default:
                                        return aString;
                                }

                            }
                            else
                            {
                                return null;
                            }

                        }

                    // These types and any other are not merged; the null result leaves the server
                    // value untouched.
                    case BuiltInType.DateTime:
                    case BuiltInType.StatusCode:
                    case BuiltInType.DataValue:
                    case BuiltInType.Variant:
                    case BuiltInType.DiagnosticInfo:
                    case BuiltInType.LocalizedText:
                    case BuiltInType.ExtensionObject:
                    case BuiltInType.Enumeration:
                    default:
                        {
                            return null;
                        }
                }//End of switch

            }
            catch (System.Exception e)
            {
                // Exceptions such as a buffer or index outside the array bounds end here, and the
                // null result makes the caller skip the write.
                Console.WriteLine(e.Message);
                return null;
            }

        }

        /// <summary>
        /// this function sets the value read from server into buffer
        /// </summary>
        /// <param name="request">Fill the buffer with the read back values</param>
        /// <param name="valueReadBack">the value read back from the server</param>
        /// <param name="iErrorCode">error code</param>
        /// <returns>1 for success</returns>
        private int SetReadValue2Buffer(PanelExpressRequestUnit request, DataValue valueReadBack, ref int iErrorCode)
        {
            // Fills request.pBuf from one DataValue and sets request.iStatusCode. It returns 1
            // after copying, the negative status when the value is refused, and 0 after an
            // exception, when the status is -9999. The caller must size pBuf for the element type
            // and count, because Marshal.Copy does no bounds check on the native side.
            try
            {
                // Same ordered checks as the write merge: good gives 0, uncertain gives -5 and bad
                // gives -3. Any negative status returns before pBuf is touched.
                iErrorCode = 0;

                if (StatusCode.IsBad(valueReadBack.StatusCode))
                {
                    iErrorCode = -1;
                }
                if (StatusCode.IsNotBad(valueReadBack.StatusCode))
                {
                    iErrorCode = 0;
                }
                if (StatusCode.IsNotGood(valueReadBack.StatusCode))
                {
                    iErrorCode = -3;
                }
                if (StatusCode.IsUncertain(valueReadBack.StatusCode))
                {
                    iErrorCode = -5;
                }

                request.iStatusCode = iErrorCode;

                if (request.iStatusCode < 0)
                {
                    return request.iStatusCode;
                }

                object objValue2Write = valueReadBack.Value;
                int iOpcArrayKind = 0;

                // The element type and rank are taken from the value actually returned by the
                // server, not from the caller's tag data type code.
                TypeInfo valueTypeInfo = TypeInfo.Construct(objValue2Write);
                BuiltInType builtInType = valueTypeInfo.BuiltInType;
                iOpcArrayKind = valueTypeInfo.ValueRank;

                if (builtInType == BuiltInType.Null) // Can not find the DataType in server
                {
                    request.iStatusCode = -6;
                    return request.iStatusCode;
                }

                bool isNonScalarRequest = false;

                int iNumOfElement = 1;
                int iStartingIdx = 0;

                // Ranks -2 and -1 are copied as a single scalar, ranks 1 to 3 as arrays, and any
                // other rank sets status -7. With m_bUseNumericRange on, the server has already
                // returned only the requested slice, so copying starts at element 0. Otherwise the
                // whole array was read and the flat start index selects the slice; for a 2-D
                // request at (1, 2) with arrayRange0 4, it is 2 * 4 + 1 = 9.
                switch (iOpcArrayKind)
                {
                    case -2:
                        isNonScalarRequest = false;
                        break;
                    case -1:
                        isNonScalarRequest = false;
                        break;
                    case 1:
                    case 2:
                    case 3:
                        iNumOfElement = GetNumberOfUnitsFromDataLength(request.iTagDataType, request.iLength);
                        if (m_bUseNumericRange == true)
                        {
                            iStartingIdx = 0;
                        }
                        else
                        {
                            iStartingIdx = GetStartingIndexFromArray(request);
                        }
                        isNonScalarRequest = true;
                        break;
                    default:
                        request.iStatusCode = -7;
                        return request.iStatusCode;     // return here, this is a failure
                }//End of switch

                switch (builtInType)
                {
                    case BuiltInType.Boolean:
                        if (!isNonScalarRequest)
                        {
                            bool bValue = Convert.ToBoolean(objValue2Write);
                            // A scalar Boolean is written as a single byte, 1 or 0.
                            Marshal.WriteByte(request.pBuf, Bool2Byte(bValue));
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                byte[] boolvalue = Array.ConvertAll<bool, byte>(obj.Elements as bool[], new Converter<bool, byte>(Bool2Byte));
                                Marshal.Copy(boolvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                byte[] boolvalue = Array.ConvertAll<bool, byte>(objValue2Write as bool[], new Converter<bool, byte>(Bool2Byte));
                                Marshal.Copy(boolvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Byte:
                        if (!isNonScalarRequest)
                        {
                            char cValue = Convert.ToChar(objValue2Write);
                            // A scalar Byte is converted through a char and written as one byte.
                            Marshal.WriteByte(request.pBuf, (byte)cValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                char[] strvalue = obj.Elements as char[];
                                Marshal.Copy(strvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                char[] strvalue = objValue2Write as char[];
                                Marshal.Copy(strvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.SByte:
                        if (!isNonScalarRequest)
                        {
                            sbyte itValue = Convert.ToSByte(objValue2Write);
                            Marshal.WriteByte(request.pBuf, (byte)itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                byte[] sbytevalue = obj.Elements as byte[];
                                Marshal.Copy(sbytevalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                byte[] sbytevalue = objValue2Write as byte[];
                                Marshal.Copy(sbytevalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.UInt16:
                        if (!isNonScalarRequest)
                        {
                            UInt16 itValue = Convert.ToUInt16(objValue2Write);
                            // Unsigned scalars are written at the same width through a cast to the
                            // signed type, so the bit pattern is kept; UInt16 65535 lands in the
                            // buffer as the bytes of Int16 -1.
                            Marshal.WriteInt16(request.pBuf, (Int16)itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                short[] ushortvalue = obj.Elements as short[];
                                Marshal.Copy(ushortvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                short[] ushortvalue = objValue2Write as short[];
                                Marshal.Copy(ushortvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Int16:
                        if (!isNonScalarRequest)
                        {
                            Int16 itValue = Convert.ToInt16(objValue2Write);
                            Marshal.WriteInt16(request.pBuf, itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                short[] shortvalue = obj.Elements as short[];
                                Marshal.Copy(shortvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                short[] shortvalue = objValue2Write as short[];
                                Marshal.Copy(shortvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Int32:
                        if (!isNonScalarRequest)
                        {
                            Int32 itValue = Convert.ToInt32(objValue2Write);
                            Marshal.WriteInt32(request.pBuf, itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                int[] intvalue = obj.Elements as int[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                int[] intvalue = objValue2Write as int[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.UInt32:
                        if (!isNonScalarRequest)
                        {
                            UInt32 itValue = Convert.ToUInt32(objValue2Write);
                            Marshal.WriteInt32(request.pBuf, (Int32)itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                int[] intvalue = obj.Elements as int[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                int[] intvalue = objValue2Write as int[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Float:
                        if (!isNonScalarRequest)
                        {
                            float itValue = Convert.ToSingle(objValue2Write);
                            // Float and Double scalars go through a one-element array because
                            // Marshal has no direct float or double writer.
                            Marshal.Copy(new float[] { itValue }, 0, request.pBuf, 1);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                float[] floatvalue = obj.Elements as float[];
                                Marshal.Copy(floatvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                float[] floatvalue = objValue2Write as float[];
                                Marshal.Copy(floatvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.UInt64:
                    case BuiltInType.UInteger:
                        if (!isNonScalarRequest)
                        {
                            UInt64 itValue = Convert.ToUInt64(objValue2Write);
                            // UInt64 values are cast to Int64 with the bits kept, and eight bytes
                            // are written.
                            Marshal.WriteInt64(request.pBuf, (Int64)itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                Int64[] intvalue = obj.Elements as Int64[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                Int64[] intvalue = objValue2Write as Int64[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Int64:
                    case BuiltInType.Integer:
                        if (!isNonScalarRequest)
                        {
                            Int64 itValue = Convert.ToInt64(objValue2Write);
                            Marshal.WriteInt64(request.pBuf, itValue);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                Int64[] intvalue = obj.Elements as Int64[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                Int64[] intvalue = objValue2Write as Int64[];
                                Marshal.Copy(intvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.Double:
                    case BuiltInType.Number:
                        if (!isNonScalarRequest)
                        {
                            double itValue = Convert.ToDouble(objValue2Write);
                            Marshal.Copy(new double[] { itValue }, 0, request.pBuf, 1);
                        }
                        else
                        {
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                double[] dvalue = obj.Elements as double[];
                                Marshal.Copy(dvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                            else
                            {
                                double[] dvalue = objValue2Write as double[];
                                Marshal.Copy(dvalue, iStartingIdx, request.pBuf, iNumOfElement);
                            }
                        }
                        return 1;

                    case BuiltInType.ByteString:    // also, this path is different from the other length built-in types
                        if (!isNonScalarRequest)
                        {
                            if (objValue2Write != null)
                            {
                                byte[] bytevalue = (byte[])objValue2Write;
                                // A scalar ByteString is copied as raw bytes, capped by
                                // LimitToStringBuffer at 22996 bytes. In this branch strLength is
                                // not updated.
                                Marshal.Copy(bytevalue, 0, request.pBuf, LimitToStringBuffer(bytevalue.Length));
                            }
                            else
                            {
                                // A null ByteString reports length 0 through request.strLength and
                                // leaves pBuf untouched.
                                request.strLength = 0;
                            }
                        }
                        else
                        {
                            if (objValue2Write != null)
                            {
                                byte[][] aByte;
                                if (objValue2Write.GetType() == typeof(Matrix))
                                {
                                    Matrix obj = (Matrix)objValue2Write;
                                    aByte = obj.Elements as byte[][];
                                }
                                else
                                {
                                    aByte = objValue2Write as byte[][];
                                }

                                // For a 1-D ByteString array, only the element at arrayStartIdx0
                                // is copied, and only if it decodes to non-empty UTF-8 text and
                                // its index is below arrayRange0. An empty element leaves the
                                // buffer untouched but still returns 1; a 2-D array returns -1.
                                switch (request.iDimension)
                                {
                                    case 1:
                                        for (int i = 0; i < request.arrayRange0; i++)
                                        {
                                            string content = System.Text.Encoding.UTF8.GetString(aByte[i]);
                                            if (content.Length > 0 && i == request.arrayStartIdx0)
                                            {
                                                Marshal.Copy(aByte[i], 0, request.pBuf, LimitToStringBuffer(aByte[i].Length));
                                            }
                                        }
                                        return 1;

                                    case 2: // not supported yet
                                        return -1;

                                    default:
                                        break;
                                }
                            }

                        }
                        return 1;
                    case BuiltInType.String:
                        if (!isNonScalarRequest)
                        {
                            if (objValue2Write != null)
                            {
                                string inString = objValue2Write.ToString();
                                byte[] values;

                                // Scalar strings are written as UTF-16 with a terminating zero.
                                // Text shorter than 11498 characters is copied whole; longer text
                                // is cut to its first 11496 characters. A 20000-character string
                                // therefore becomes 11497 characters, or 22994 bytes. strLength
                                // receives the byte count, so "AB" gives 6.
                                if (inString.Length < 11498)
                                {
                                    values = System.Text.Encoding.Unicode.GetBytes(inString + '\0');
                                }
                                else
                                {
                                    values = System.Text.Encoding.Unicode.GetBytes(inString.Substring(0, 11496) + '\0');
                                }

                                Marshal.Copy(values, 0, request.pBuf, values.Length);
                                request.strLength = values.Length;
                            }
                            else
                            {
                                request.strLength = 0;
                            }
                        }
                        else
                        {
                            // For a 1-D string array, the element at arrayStartIdx0 is copied with
                            // a terminator. The character count is the byte count capped at 22996
                            // and then halved, so at most 11498 characters including the
                            // terminator. 2-D arrays return -1, and any other dimension returns 1
                            // without copying.
                            if (objValue2Write.GetType() == typeof(Matrix))
                            {
                                Matrix obj = (Matrix)objValue2Write;
                                string[] aString = obj.Elements as string[];

                                switch (request.iDimension)
                                {
                                    case 1:
                                        for (int i = 0; i < request.arrayRange0; i++)
                                        {
                                            if (i == request.arrayStartIdx0)
                                            {
                                                char[] ss = (aString[i] + '\0').ToCharArray();
                                                Marshal.Copy(ss, 0, request.pBuf, LimitToStringBuffer(ss.Length * 2) / 2);
                                            }
                                        }
                                        return 1;

                                    case 2: // not supported yet
                                        return -1;

                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                string[] aString = objValue2Write as string[];

                                switch (request.iDimension)
                                {
                                    case 1:
                                        for (int i = 0; i < request.arrayRange0; i++)
                                        {
                                            if (i == request.arrayStartIdx0)
                                            {
                                                char[] ss = (aString[i] + '\0').ToCharArray();
                                                Marshal.Copy(ss, 0, request.pBuf, LimitToStringBuffer(ss.Length * 2) / 2);
                                            }
                                        }
                                        return 1;

                                    case 2: // not supported yet
                                        return -1;

                                    default:
                                        break;
                                }
                            }
                        }
                        return 1;

                    case BuiltInType.DateTime:
                    case BuiltInType.StatusCode:
                    case BuiltInType.DataValue:
                    case BuiltInType.Variant:
                    case BuiltInType.DiagnosticInfo:
                    case BuiltInType.LocalizedText:
                    case BuiltInType.ExtensionObject:
                    case BuiltInType.Enumeration:
                    default:
                        // Unsupported element types get status -1000000, and the method returns it
                        // so the caller sees a negative result.
                        request.iStatusCode = GetNotSupportedErrorCode(ref iErrorCode);
                        return request.iStatusCode;
                }// End of switch
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                // Any exception during the copy, such as a cast to the wrong array type or an
                // index outside the array bounds, sets -9999 but returns 0, not a negative value.
                request.iStatusCode = -9999;
                return 0;
            }
        }

        /// <summary>
        /// Caps a byte count at 22996 (11498 two-byte characters). String and ByteString copies
        /// into pBuf never exceed that.
        /// </summary>
        private int LimitToStringBuffer(int iByteCount)
        {
            return Math.Min(iByteCount, 11498 * 2);
        }

        /// <summary>
        /// Sets the ref argument and returns the same -1000000, so both the running error code and
        /// the request status carry it.
        /// </summary>
        private int GetNotSupportedErrorCode(ref int iErrorCode)
        {
            iErrorCode = -1000000;
            return  -1000000;
        }

        /// <summary>
        /// Reads the whole Value attribute of one node with no index range. ConvertValue2Write uses
        /// it to learn the server's element type. ValidateResponse throws on a count mismatch, so a
        /// returned value always corresponds to the node asked for.
        /// </summary>
        private DataValue ReadSingleDataValue(NodeId TargetNodeId)
        {
            ReadValueIdCollection nodesToRead = new ReadValueIdCollection();

            ReadValueId tempId = new ReadValueId();
            tempId.NodeId = TargetNodeId;
            tempId.AttributeId = Attributes.Value;

            nodesToRead.Add(tempId);

            DataValueCollection results = null;
            DiagnosticInfoCollection diagnosticInfos = null;

            m_session.Read(null, 0, TimestampsToReturn.Neither, nodesToRead, out results, out diagnosticInfos);
            ClientBase.ValidateResponse(results, nodesToRead);
            ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToRead);

            return results[0];
        }

        /// <summary>
        /// Unpacks a native array of iRequestCount pointers, each pointing to one request
        /// structure. Marshal.PtrToStructure copies each into managed memory, and the pointers
        /// inside (pBuf, pStatusCode, pTagId) keep pointing at the caller's memory. A count below 1
        /// or any exception gives an empty list.
        /// </summary>
        private List<PanelExpressRequestUnit> MarshalRequestFromPanelExpress(IntPtr pRequests, int iRequestCount)
        {
            List<PanelExpressRequestUnit> requests = new List<PanelExpressRequestUnit>();

            try
            {
                if (iRequestCount < 1)
                {
                    return requests;
                }

                PanelExpressRequestUnit unit;
                IntPtr[] pIntPtrArray = new IntPtr[iRequestCount];
                Marshal.Copy(pRequests, pIntPtrArray, 0, iRequestCount);
                for (int i = 0; i < iRequestCount; i++)
                {
                    unit = (PanelExpressRequestUnit)Marshal.PtrToStructure(pIntPtrArray[i], typeof(PanelExpressRequestUnit));
                    requests.Add(unit);
                }

                return requests;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                requests.Clear();
                return requests;
            }
        }//End of MarshalRequestFromPanelExpress

        /// <summary>
        /// Builds the node id from the tag id of the request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private NodeId BuildNodeId(PanelExpressRequestUnit request)
        {
            // The tag id is a UTF-16 string from the caller and is passed whole to the NodeId
            // string constructor; a zero pTagId gives a null string.
            string pNodeId = "";
            pNodeId = Marshal.PtrToStringUni(request.pTagId);

            return new NodeId(pNodeId);
        }

        /// <summary>
        /// Turns the requested start into a flat row-major index and spans numOfUnits elements from
        /// it. In 1-D, start 3 with 2 units gives 3..4. In 2-D with arrayRange0 4 and start (1, 2),
        /// it begins at 9. One unit gives a single-index range; a dimension outside 1 to 3 gives an
        /// empty range.
        /// </summary>
        private NumericRange GetNumericRangeFromArray(PanelExpressRequestUnit request, int numOfUnits)
        {
            int start = 0;
            int end = 0;
            switch (request.iDimension)
            {
                case 1:
                    start = request.arrayStartIdx0;
                    end = start + numOfUnits - 1;
                    break;
                case 2:
                    start = request.arrayStartIdx1 * request.arrayRange0 + request.arrayStartIdx0;
                    end = start + numOfUnits - 1;
                    break;
                case 3:
                    start = request.arrayStartIdx2 * (request.arrayRange1 * request.arrayRange0) + request.arrayStartIdx1 * request.arrayRange0 + request.arrayStartIdx0;
                    end = start + numOfUnits - 1;
                    break;
                default:
                    return NumericRange.Empty;
            }

            if (start == end)
            {
                return new NumericRange(start);
            }
            else
            {
                return new NumericRange(start, end);
            }
        }

        /// <summary>
        /// Uses the same row-major formula as GetNumericRangeFromArray, with index 0 varying
        /// fastest. In 3-D it is idx2 * range1 * range0 + idx1 * range0 + idx0, and any other
        /// dimension gives 0.
        /// </summary>
        private int GetStartingIndexFromArray(PanelExpressRequestUnit request)
        {
            int start = 0;
            switch (request.iDimension)
            {
                case 1:
                    start = request.arrayStartIdx0;
                    return start;

                case 2:
                    start = request.arrayStartIdx1 * request.arrayRange0 + request.arrayStartIdx0;
                    return start;

                case 3:
                    start = request.arrayStartIdx2 * (request.arrayRange1 * request.arrayRange0) + request.arrayStartIdx1 * request.arrayRange0 + request.arrayStartIdx0;
                    return start;

                default:
                    return start;
            }
        }

        /// <summary>
        /// Total element count of the declared array shape, such as 3 * 4 = 12 for a 4 by 3
        /// request. A dimension outside 1 to 3 counts as one element.
        /// </summary>
        private int GetTotalNumberOfUnitsFromArray(PanelExpressRequestUnit request)
        {
            switch (request.iDimension)
            {
                case 1:
                    return request.arrayRange0;
                case 2:
                    return (request.arrayRange0 * request.arrayRange1);
                case 3:
                    return (request.arrayRange0 * request.arrayRange1 * request.arrayRange2);
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Converts the caller's length into an element count. Only codes 9, 10 and 11 divide it by
        /// 4, so a length of 32 with code 9 gives 8 elements; every other code, including unknown
        /// ones, returns the length unchanged.
        /// </summary>
        private int GetNumberOfUnitsFromDataLength(int iDataType, int iDataLength)
        {
            switch (iDataType)
            {
                case 18:
                case 19:
                case 8:
                    return iDataLength;

                case 2:
                case 0:
                case 13:
                    return iDataLength;

                case 3:
                case 1:
                case 6:
                    return iDataLength;

                case 9:
                case 10:
                case 11:
                    return iDataLength / 4;

                case 112:
                    return iDataLength;

                case 113:
                    return iDataLength;

                default:
                    return iDataLength;
            }

        }
        /// <summary>
        /// Builds the index range of the request; empty for scalars and whole arrays
        /// </summary>
        /// <param name="request"></param>
        /// <param name="targetNodeId"></param>
        /// <param name="iErrorCode"></param>
        /// <returns></returns>
        private NumericRange BuildNumericRange(PanelExpressRequestUnit request, NodeId targetNodeId, ref int iErrorCode)
        {
            // Decides whether an array request needs an index range. Scalars and requests whose
            // element count equals the full array size get an empty range, so the whole value is
            // used. Partial requests get a range only when m_bUseNumericRange is on. For example,
            // a 10-element array with 2 elements requested starting at 3 gives "3:4".
            if (request.iDimension == 0)
            {
                //This is a scalar value, no tag data returend
                return NumericRange.Empty;
            }

            int iNumOfUnitsDefinedInDataLength = GetNumberOfUnitsFromDataLength(request.iTagDataType, request.iLength);
            int iActualNumOfUnits = GetTotalNumberOfUnitsFromArray(request);

            if (iNumOfUnitsDefinedInDataLength == iActualNumOfUnits)
            {
                //The request covers the whole array
                return NumericRange.Empty;
            }

            if (m_bUseNumericRange == true)
            {
                return GetNumericRangeFromArray(request, iNumOfUnitsDefinedInDataLength);
            }
            else
            {
                return NumericRange.Empty;
            }
        }

        /// <summary>
        /// Builds the read item for one request: its node, the Value attribute and, when a partial
        /// range applies, that range as an IndexRange string. The read is done with the OPC UA Read
        /// service in ReadTags and the read-back write path.
        /// </summary>
        private ReadValueId BuildReadValueId(PanelExpressRequestUnit request, ref int iErrorCode)
        {
            ReadValueId valueId = new ReadValueId();

            NodeId targetNodeId = BuildNodeId(request);

            valueId.NodeId = targetNodeId;
            valueId.AttributeId = Attributes.Value;

            // should only be using "indexRange". "ParsedIndexRange" will throw errors for NON-standard OPC-UA server.
            NumericRange myNumRange = BuildNumericRange(request, targetNodeId, ref iErrorCode);
            // A non-empty range is sent only as a string; an empty range or one that renders as
            // "-1" leaves the item without a range, so the whole value is read.
            if (myNumRange != NumericRange.Empty && myNumRange.ToString() != "-1")
            {
                // Should only be using indexRange as a string.
                valueId.IndexRange = myNumRange.ToString();
            }
            else
            {
                valueId.ParsedIndexRange = NumericRange.Empty;
            }

            return valueId;
        }

        /// <summary>
        /// Reads the caller's buffer as an array of the type chosen by iTagDataType, starting at
        /// buffer element 0. A scalar reads one element and returns it boxed; an array returns the
        /// whole typed array. Unknown codes and any copy failure return null, which makes
        /// BuildWriteValue refuse the request.
        /// </summary>
        private object ConvertValue2Write(PanelExpressRequestUnit request, ref int iErrorCode)
        {
            int iElementsToRead = 1;
            int iElementNumber = 0;
            int iStartIdx = 0;

            bool bTagIsArray = false;

            try
            {
                iElementNumber = request.iDimension;

                if (iElementNumber > 0) // the dimension is 1, 2 or 3
                {
                    bTagIsArray = true;

                    // The element count follows GetNumberOfUnitsFromDataLength, so for most codes
                    // iLength is taken as an element count. Scalars always read exactly one
                    // element.
                    iElementsToRead = GetNumberOfUnitsFromDataLength(request.iTagDataType, request.iLength);
                }

                switch (request.iTagDataType)
                {
                    case 8:     // VT_BOOL
                        byte[] objValue1 = new byte[iElementsToRead];

                        // Copy into a byte so we know C++ and .NET will interop in the right way
                        Marshal.Copy(request.pBuf, objValue1, iStartIdx, iElementsToRead);

                        bool[] bvalue = Array.ConvertAll<byte, bool>(objValue1, new Converter<byte, bool>(Byte2Bool));
                        if (bTagIsArray == true)
                            return bvalue;
                        else
                            return bvalue[0];

                    // Code 18 does not decide the server type by itself. The node is read first,
                    // and the buffer bytes are sent as Byte values or, for a Boolean node, as
                    // booleans with non-zero meaning true; any other server type gives null. That
                    // read throws on a server error and ends in the catch block.
                    case 18:    // VT_UI1 *needs backing up*
                        NodeId tagIdNode = BuildNodeId(request);
                        DataValue dataValue = ReadSingleDataValue(tagIdNode);
                        TypeInfo valueTypeInfo = TypeInfo.Construct(dataValue.Value);

                        if ((valueTypeInfo.BuiltInType == BuiltInType.Byte) ||
                            (valueTypeInfo.BuiltInType == BuiltInType.Boolean))
                        {
                            byte[] objValue2 = new byte[iElementsToRead];
                            Marshal.Copy(request.pBuf, objValue2, iStartIdx, iElementsToRead);

                            if (valueTypeInfo.BuiltInType == BuiltInType.Byte)
                            {
                                if (bTagIsArray == true)
                                    return objValue2;
                                else
                                    return objValue2[0];
                            }
                            else // BuiltInType.Boolean
                            {
                                bool[] bvalue2 = Array.ConvertAll<byte, bool>(objValue2, new Converter<byte, bool>(Byte2Bool));
                                if (bTagIsArray == true)
                                    return bvalue2;
                                else
                                    return bvalue2[0];
                            }
                        }
                        else
                        {
                            return null;
                        }

                    case 19:    // VT_I1
                        byte[] objValue3 = new byte[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue3, iStartIdx, iElementsToRead);

                        sbyte[] sByteValue = Array.ConvertAll<byte, sbyte>(objValue3, new Converter<byte, sbyte>(Byte2SByte));
                        if (bTagIsArray == true)
                            return sByteValue;
                        else
                            return sByteValue[0];

                    // Code 0 is read as 16-bit values and reinterpreted as ushort, so -1 in the
                    // buffer is sent as 65535; code 2 sends the same bits as signed short.
                    case 0:     // VT_I2
                        short[] objValue4 = new short[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue4, iStartIdx, iElementsToRead);

                        ushort[] opcvalue = Array.ConvertAll<short, ushort>(objValue4, new Converter<short, ushort>(Short2UShort));
                        if (bTagIsArray == true)
                            return opcvalue;
                        else
                            return opcvalue[0];

                    case 2:     // VT_INT16
                        short[] objValue5 = new short[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue5, iStartIdx, iElementsToRead);

                        if (bTagIsArray == true)
                            return objValue5;
                        else
                            return objValue5[0];

                    // Code 1 is read as 32-bit ints and reinterpreted as uint; code 3 sends them
                    // as signed ints.
                    case 1:     // VT_UI4
                        int[] objValue6 = new int[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue6, iStartIdx, iElementsToRead);

                        uint[] iuValue = Array.ConvertAll<int, uint>(objValue6, new Converter<int, uint>(Int32ToUInt32));
                        if (bTagIsArray == true)
                            return iuValue;
                        else
                            return iuValue[0];

                    case 3:     // VT_INT32
                        int[] objValue7 = new int[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue7, iStartIdx, iElementsToRead);

                        if (bTagIsArray == true)
                            return objValue7;
                        else
                            return objValue7[0];

                    case 6:     // VT_float
                        float[] objValue8 = new float[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue8, iStartIdx, iElementsToRead);

                        if (bTagIsArray == true)
                            return objValue8;
                        else
                            return objValue8[0];

                    // Code 9 is read as 64-bit longs and converted to ulong with Convert, so a
                    // negative value throws and the request gets null.
                    case 9:     // VT_UInt64
                        long[] objValue9 = new long[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue9, iStartIdx, iElementsToRead);

                        ulong[] luvalue = Array.ConvertAll<long, ulong>(objValue9, new Converter<long, ulong>(Int64ToUInt64));
                        if (bTagIsArray == true)
                            return luvalue;
                        else
                            return luvalue[0];

                    case 10:    // VT_INT64
                        long[] objValue10 = new long[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue10, iStartIdx, iElementsToRead);

                        if (bTagIsArray == true)
                            return objValue10;
                        else
                            return objValue10[0];

                    case 11:    // VT_double
                        double[] objValue11 = new double[iElementsToRead];
                        Marshal.Copy(request.pBuf, objValue11, iStartIdx, iElementsToRead);

                        if (bTagIsArray == true)
                            return objValue11;
                        else
                            return objValue11[0];

                    default:    // Catch-all: this is a bad type!
                        return null;
                } // End of switch
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Builds one write item: the node, the Value attribute, an optional IndexRange and the
        /// value converted from the caller's buffer. It returns null when conversion fails, which
        /// makes WriteTagsUsingNumericRange send nothing for the whole batch.
        /// </summary>
        private WriteValue BuildWriteValue(PanelExpressRequestUnit request, ref int iErrorCode)
        {
            WriteValue valueToWrite = new WriteValue();

            NodeId targetNodeId = BuildNodeId(request);
            valueToWrite.NodeId = targetNodeId;
            valueToWrite.AttributeId = Attributes.Value;

            // should only be using "indexRange". "ParsedIndexRange" will throw errors for standard OPC-UA server.
            // the following logic using 'ParsedIndexRange' conditionally for standard OPC-UA server. 
            NumericRange myNumRange = BuildNumericRange(request, targetNodeId, ref iErrorCode);
            if (myNumRange != NumericRange.Empty && myNumRange.ToString() != "-1")
            {
                // Should only be using indexRange as a string.
                if (myNumRange.Begin == myNumRange.End)
                {
                    valueToWrite.IndexRange = myNumRange.Begin.ToString();
                } 
                else 
                {
                    valueToWrite.IndexRange = myNumRange.ToString();
                }
            }
            else
            {
                valueToWrite.ParsedIndexRange = NumericRange.Empty;
            }

            // WriteValue.Value is changed in place through this reference, so the item returned
            // below carries the converted value with a good status code.
            DataValue value4Write =  valueToWrite.Value;
            object objValue2Write = ConvertValue2Write(request, ref iErrorCode);

            if (objValue2Write != null)
            {
                value4Write.Value = objValue2Write;
                value4Write.StatusCode = 0;

            }
            else
            {
                return null;
            }
            return valueToWrite;
        }
        #endregion

        #region Client Callback
        private void m_session_Notification(Session session, NotificationEventArgs e)
        {


        }
        #endregion
        #region public delegates
        /// <summary>
        /// Native callback notifying the caller about results and status codes.
        /// </summary>
        /// <param name="pResult"></param>
        /// <param name="iActionType"></param>
        /// <param name="iStatusCode"></param>
        /// <param name="pCaller"></param>
        public delegate void NotifyPvCallback(IntPtr pResult, Int32 iActionType, Int32 iStatusCode, IntPtr pCaller);

        #endregion

        #region private fields
        //for opc function call
        private string m_locale = "en-CA";

        //for opc client session
        ApplicationInstance m_application;
        private Session m_session;

        /// <summary>
        /// Gate for every read and write. It is set once a session exists and cleared by
        /// CloseSession and by a bad keep-alive until a reconnect succeeds.
        /// </summary>
        private bool m_bConnectedOnce = false;
        /// <summary>
        /// Set by Connect2Server from the caller's function pointer. While it is null,
        /// NotifyPanelExpress does nothing.
        /// </summary>
        private NotifyPvCallback _notifyPvCallBack;

        //for client session;
        private string m_sServerAddress = String.Empty;
        /// <summary>
        /// Retry period in milliseconds passed to SessionReconnectHandler; zero or less disables
        /// automatic reconnect in Session_KeepAlive.
        /// </summary>
        private int m_reconnectPeriod = 100;
        /// <summary>
        /// Non-null only while a reconnect is in progress. Session_KeepAlive checks it to avoid
        /// starting a second reconnect, and Server_ReconnectComplete checks it to ignore callbacks
        /// from discarded handlers.
        /// </summary>
        private SessionReconnectHandler m_reconnectHandler;
        private string m_sSessionName = String.Empty;
        private CertificateValidationEventHandler m_CertificateValidation;
        private bool m_DisableDomainCheck = false;
        private bool m_bUseSecurity = false;
        private UserIdentity m_UsrId;
        /// <summary>
        /// Chooses between range-based writes and read-back writes. It also decides whether reads
        /// ask for only the requested slice and copy from element 0, or read whole arrays and copy
        /// from the computed offset.
        /// </summary>
        private bool m_bUseNumericRange = false;

        #endregion
    }
}
