/*
 * Serves one pay-at-table request per TCP connection: it reads a framed XML message from a card
 * terminal, checks or registers the terminal and user, dispatches on the message kind and writes
 * one framed XML reply before closing the stream. StartClient loads settings and runs
 * HandleIncommingRequest on its own thread, where SetupClient builds the local pay-at-table API
 * and the POS server API while ConvertToRequestMessage reads the frame. The handlers for listing,
 * locking, paying, unlocking, changing amount and receipts work on two copies of each open check:
 * the local parked receipt in the pay-at-table store and the parked receipt held by the POS,
 * reached through lazily created helpers. Once a check's final payment is done, UnlockAndSaveNota
 * turns the local copy into a POS sale. Receipt text is built row by row as 24-character lines,
 * and amounts cross the wire as integer strings in hundredths while being stored as decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Globalization;
using PCKassaAPI;
using PayAtTableService.Handlers;
using PayAtTableService.Models;
using PayAtTableService.Models.DataModels;
using PayAtTableService.Resources;

using ParkedReciept = PayAtTableApi.Models.ParkedRecieptModels.ParkedReciept;
using ParkedRecieptDepartment = PayAtTableApi.Models.ParkedRecieptModels.ParkedRecieptDepartment;
using DiscountType = PayAtTableApi.Models.ParkedRecieptModels.DiscountType;

namespace PayAtTableService.Classes.TcpServer
{
    /// <summary>
    /// Each StartClient call sets the socket and starts one thread; the fields below hold what that
    /// thread builds up while handling the request, and the handlers read them instead of taking
    /// them as parameters.
    /// </summary>
    public class TcpHandler 
    {
        /// <summary>
        /// Set by StartClient; its stream is read once and closed after the single reply.
        /// </summary>
        private TcpClient clientSocket;
        private Models.Settings settings;
        /// <summary>
        /// Created in SetupClient; the handlers use it for the local copies of parked receipts,
        /// terminals and users.
        /// </summary>
        private PayAtTableApi.PayAtTableApi payAtTableApi;
        /// <summary>
        /// Created in SetupClient; used for GetMomsLand and to save finished sales.
        /// </summary>
        private PcKassaServerApi.PcKassaServerApi pcKassaServerApi;

        private Checks m_checks;
        /// <summary>
        /// Created on first use from the configured POS path, so settings must be loaded before it
        /// is touched; it reads, locks, unlocks and finalizes the parked receipts held by the POS.
        /// </summary>
        private Checks pckassaChecks 
        { 
            get
            {
                if (m_checks == null)
                {
                    m_checks = new Checks(settings.PcKassaPath);
                }
                return m_checks;
            }
        }

        private PCKassaAPI.Company m_companyinfo = null;
        /// <summary>
        /// Cached after the first non-null result; a null result is not cached, so the lookup
        /// repeats on the next access.
        /// </summary>
        private PCKassaAPI.Company CompanyInfo
        {
            get
            {
                if (m_companyinfo == null)
                {
                    m_companyinfo = pckassaChecks.GetCompanyInfo();
                }
                return m_companyinfo;
            }
        }

        /// <summary>
        /// Null when company info could not be loaded; the header and footer builders then fall
        /// back to a placeholder row or a blank row.
        /// </summary>
        private PCKassaAPI.RecieptInfo RecieptInfo
        {
            get
            {
                if (CompanyInfo == null)
                {
                    return null;
                }
                return CompanyInfo.RecieptInfo;
            }
        }

        /// <summary>
        /// Format for every printed amount, e.g. 12.5 prints as 12.50.
        /// </summary>
        string cValueFormat = "0.00";
        /// <summary>
        /// Width in characters of a normal receipt row; separators, centring, column and summary
        /// alignment all use it.
        /// </summary>
        int cRowSizeNormal = 24;
        /// <summary>
        /// Width of a bold header row, used when the first header line is too long for double
        /// width.
        /// </summary>
        int cRowSizeBold = 15;

        /// <summary>
        /// Set by ValidationOfTerminalIdAndUser; WorkStationId, lock ownership checks and InfoLogin
        /// read it afterwards.
        /// </summary>
        PayAtTableApi.Models.Terminal loginterminal = null;
        /// <summary>
        /// Null both for the general login "0" and when no user could be found; locks then record
        /// no user.
        /// </summary>
        PayAtTableApi.Models.ParkedRecieptModels.User loginuser = null;

        /// <summary>
        /// Settings are loaded before the thread starts, so code on that thread can read them even
        /// while SetupClient is reloading them. The thread's UI culture comes from the configured
        /// language, which is the culture resource lookups such as the PayAtTableStrings texts use
        /// on that thread.
        /// </summary>
        public void StartClient(TcpClient clientSocket)
        {
            this.clientSocket = clientSocket;

            settings = SettingsHandler.LoadSettings();
            var clientThread = new Thread(HandleIncommingRequest) { CurrentUICulture = new CultureInfo(settings.Language) };
            clientThread.Start();
        }

        /// <summary>
        /// Picks the POS workstation number that locks, sales and receipt references are booked
        /// under. With card terminal ids off it is the configured TerminalId; with them on it is
        /// the logged-in terminal's KassaTerminalId, which needs ValidationOfTerminalIdAndUser to
        /// have run first. With no terminal it logs an error and uses 99.
        /// </summary>
        public int WorkStationId
        {
            get 
            {
                if (!settings.UseCardTerminalId)
                {
                    return Convert.ToInt32(settings.TerminalId);
                }

                if (loginterminal != null)
                {
                    return loginterminal.KassaTerminalId;
                }
                LogHandler.LogError("**** WorkStationId NOT DEFINED USING 99 ****");

                return 99;
            }
        }

        /// <summary>
        /// True when GetMomsLand returns a value starting with N in any case; AddMomsRow then
        /// changes the 12 and 6 rate labels.
        /// </summary>
        bool IsMomsLandNO = false;
        /// <summary>
        /// POS department that tips are booked to; null when no department name is configured,
        /// which turns off the tip row on sales and the tip line on receipts.
        /// </summary>
        PCKassaAPI.Department DepartmentForTip = null;

        /// <summary>
        /// Reloads settings and builds both APIs. HandleIncommingRequest runs this in parallel with
        /// reading the request and waits for both before validation, so every handler can rely on
        /// these fields being set.
        /// </summary>
        private void SetupClient()
        {
            settings = SettingsHandler.LoadSettings();

            payAtTableApi = new PayAtTableApi.PayAtTableApi(
                settings.LocalDatabaseServer,
                settings.LocalCatalog,
                settings.PayAtTablePsw,
                settings.KassaUser
                );
            // The licence and terminal check runs on every connection; the details are logged only
            // when the call reports that terminals changed.
            if (payAtTableApi.CheckLicenceAndTerminals(settings.UseCardTerminalId, Convert.ToInt32(settings.TerminalId)))
            {
                LogHandler.LogInfo("*** Terminals changed *** \n" + payAtTableApi.InfoLicenceAndTerminals);
            }
            pcKassaServerApi = new PcKassaServerApi.PcKassaServerApi(
                settings.PcKassaPath,
                settings.DatabaseServer,
                settings.Catalog,
                settings.KassaPassword,
                settings.CleancashPort,
                settings.KassaUser
                );

            // Any value that starts with N after upper-casing counts, e.g. "no" as well as "NO".
            IsMomsLandNO = pcKassaServerApi.GetMomsLand().ToUpper().StartsWith("N");

            // Reset first, so an empty or missing name leaves tips unbooked even if an earlier
            // setup on this instance found a department.
            DepartmentForTip = null;
            if (settings.DepartmentPayMethodForTip != null && settings.DepartmentPayMethodForTip.Length > 0)
            {
                DepartmentForTip = pckassaChecks.api.GetDepartmentByName(settings.DepartmentPayMethodForTip);
            }
        }

#region Client Incomming Message Response Handling

        /// <summary>
        /// Logs the text and replies with message ID ERROR and status result 1. Like every reply it
        /// closes the stream, so nothing else can be sent on this connection afterwards.
        /// </summary>
        private void SendErrorResponse(NetworkStream networkStream, string ErrorText)
        {
            LogHandler.LogError(ErrorText);

            var responseMessage = new MessageFrame
            {
                IsRequestPacket = false,
                Connection = (int)MessageFrame.EConnectionDirection.INFORMATION_TO_CLIENT,
                Message = new Message
                {
                    Direction = "Response",
                    ID = "ERROR",
                    Status = new Status
                    {
                        Result = "1",
                        Text = ErrorText
                    }
                }
            };
            // Only the XML body is produced here; SendResponseMessage escapes it and computes both
            // lengths.
            responseMessage.DataString = Handlers.SerializationHandler.SerializeToXmlString(responseMessage.Message); 
            SendResponseMessage(networkStream, responseMessage);
        }

        /// <summary>
        /// Replaces the listed Nordic letters, the euro sign and the percent sign with numeric
        /// character references so they survive the ASCII encoding of the body. Other characters
        /// are left as they are.
        /// </summary>
        private string ConvertSpecialCharsInXML(string rowtext)
        {
            return rowtext.Replace("Å", "&#197;")
                .Replace("Ä", "&#196;")
                .Replace("Ö", "&#214;")
                .Replace("å", "&#229;")
                .Replace("ä", "&#228;")
                .Replace("ö", "&#246;")
                .Replace("Æ", "&#198;")
                .Replace("Ø", "&#216;")
                .Replace("æ", "&#230;")
                .Replace("ø", "&#248;")
                .Replace("€", "&#8364;")
                .Replace("%", "&#37;");
        }

        /// <summary>
        /// Writes one frame, a 24-byte header followed by the XML body as ASCII, then closes the
        /// stream. The header holds three control bytes, the packet type and five 4-byte integers
        /// (content length, application type, connection, command, data length), each sent most
        /// significant byte first.
        /// </summary>
        private void SendResponseMessage(NetworkStream networkStream, MessageFrame msgFrame)
        {
            if (msgFrame.Message.HasError())
            {
                LogHandler.LogError("Response - " + msgFrame.Message.ID + " " + msgFrame.Message.ErrorText());
            }
            else
            {
                LogHandler.LogInfo("Response - " + msgFrame.Message.ID);
            }

            // Escaping must come before the length is taken, because each replaced character grows
            // into a multi-character entity.
            msgFrame.DataString = ConvertSpecialCharsInXML(msgFrame.DataString);

            msgFrame.DataLength = msgFrame.DataString.Length;
            // The content length counts the four 4-byte fields after it plus the body: a
            // 100-character body gives DataLength 100, FrameContentLength 116 and a 124-byte
            // frame.
            msgFrame.FrameContentLength = msgFrame.DataLength + 16;

            byte[] sendData = new byte[24 + msgFrame.DataLength];

            sendData[0] = msgFrame.ControlByte1;
            sendData[1] = msgFrame.ControlByte2;
            sendData[2] = msgFrame.ControlByte3;
            sendData[3] = msgFrame.PacketType;

            // BitConverter writes in machine byte order, little-endian on the usual platforms;
            // each field is reversed after copying so it goes out most significant byte first.
            byte[] itemBytes1 = System.BitConverter.GetBytes(msgFrame.FrameContentLength);
            byte[] itemBytes2 = System.BitConverter.GetBytes(msgFrame.ApplicationType);
            byte[] itemBytes3 = System.BitConverter.GetBytes(msgFrame.Connection);
            byte[] itemBytes4 = System.BitConverter.GetBytes(msgFrame.Command);
            byte[] itemBytes5 = System.BitConverter.GetBytes(msgFrame.DataLength);
            System.Buffer.BlockCopy(itemBytes1, 0, sendData, 4, 4);
            System.Buffer.BlockCopy(itemBytes2, 0, sendData, 8, 4);
            System.Buffer.BlockCopy(itemBytes3, 0, sendData, 12, 4);
            System.Buffer.BlockCopy(itemBytes4, 0, sendData, 16, 4);
            System.Buffer.BlockCopy(itemBytes5, 0, sendData, 20, 4);
            Array.Reverse(sendData, 4, 4);
            Array.Reverse(sendData, 8, 4);
            Array.Reverse(sendData, 12, 4);
            Array.Reverse(sendData, 16, 4);
            Array.Reverse(sendData, 20, 4);

            // The body starts right after the header, at offset 24.
            System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(msgFrame.DataString), 0, sendData, 24, msgFrame.DataLength);
            
            networkStream.Write(sendData, 0, sendData.Length);
            // Closing ends the exchange for this connection; a later write on the same stream
            // would throw.
            networkStream.Close();

            // Logging happens after the bytes are written and the stream is closed.
            if (settings.LoggingEnabled)
            {
                LogHandler.LogResponse(msgFrame.Message, msgFrame.Message.ID);
            }
        }

        #endregion

        #region Client Incomming Message Request Handling

        /// <summary>
        /// Reads and parses one request frame. On any format problem it sends the error reply
        /// itself and returns null, so the caller must not reply again. The first read takes up to
        /// 10240 bytes; when the header's DataLength says more is coming, the buffer grows to the
        /// full frame and reading continues.
        /// </summary>
        private MessageFrame ConvertToRequestMessage(NetworkStream networkStream)
        {
            LogHandler.LogInfo("Start Parse Message");

            // One read may return less than the sender wrote; only the 24-byte header is required
            // from it, and the body is completed below.
            byte[] buffer = new Byte[10240];
            int bytesRead = networkStream.Read(buffer, 0, buffer.Length);

            // Fewer than 24 bytes cannot hold the header, so nothing in it can be used.
            if (bytesRead < 24)
            {
                string errorText = PayAtTableStrings.Error_MessageFrameToSmall + " " + bytesRead.ToString();
                SendErrorResponse(networkStream, errorText);
                return null;
            }

            MessageFrame requestMessage = new MessageFrame(buffer, bytesRead);

            // Control bytes are checked before DataLength is used to size the buffer.
            if (!requestMessage.CheckControlBytesOK())
            {
                string errorText = PayAtTableStrings.Error_InvalidFormatControlbytes + " " + 
                    buffer[0].ToString() + buffer[1].ToString() + buffer[2].ToString(); 
                SendErrorResponse(networkStream, errorText);
                return null;
            }

            // Example: DataLength 15000 gives frameLength 15024; after a first read of 10240 bytes
            // the buffer grows to 15024 and the loop reads the remaining 4784.
            int frameLength = 24 + requestMessage.DataLength;
            if (bytesRead < frameLength)
            {
                // Math.Max keeps the buffer at least at its original 10240 bytes.
                Array.Resize(ref buffer, Math.Max(buffer.Length, frameLength));
                int read = 1;
                // Stops when the frame is complete or a read returns 0 at end of stream; in the
                // latter case whatever was read is parsed and the XML check below decides.
                while (read > 0 && bytesRead < frameLength)
                {
                    read = networkStream.Read(buffer, bytesRead, frameLength - bytesRead);
                    bytesRead += read;
                }
                requestMessage = new MessageFrame(buffer, bytesRead);
            }

            // The XML must parse as a command; Info and its Terminal are then required because
            // validation and every reply copy them.
            if (!requestMessage.CheckXMLCommand())
            {
                string errorText = PayAtTableStrings.Error_InvalidFormatXML + " " + requestMessage.DataLength.ToString();
                SendErrorResponse(networkStream, errorText);
                return null;
            }

            if (requestMessage.Message.Info == null)
            {
                string errorText = PayAtTableStrings.Error_InvalidFormatMissingMessageInfo;
                SendErrorResponse(networkStream, errorText);
                return null;
            }
            if (requestMessage.Message.Info.Terminal == null)
            {
                string errorText = PayAtTableStrings.Error_InvalidFormatMissingMessageInfoTerminal;
                SendErrorResponse(networkStream, errorText);
                return null;
            }
            return requestMessage;
        }

        /// <summary>
        /// Builds the log text for the current terminal and user and leaves out parts that are not
        /// set; a terminal whose KassaTerminalId is 0 shows no POS part.
        /// </summary>
        public string InfoLogin
        {
            get
            {
                string s = "";
                if (loginterminal != null)
                {
                    s += "Term: " + loginterminal.TerminalId;

                    if (loginterminal.KassaTerminalId != 0)
                    {
                        s += " \tPOS: " + loginterminal.KassaTerminalId;
                    }
                }

                if (loginuser != null)
                {
                    s += " User: " + loginuser.UserName + " (" + loginuser.Signature + ")";
                }

                return s;
            }
        }

        /// <summary>
        /// Registers an unknown terminal while licences remain, otherwise replies with the
        /// no-licence error and closes the connection. It then loads the terminal and resolves the
        /// user from the Login field. A false result from the final terminal lookup sends nothing
        /// here; the caller just stops.
        /// </summary>
        private bool ValidationOfTerminalIdAndUser(NetworkStream networkStream, MessageFrame requestMessage)
        {
            LogHandler.LogInfo("Start Message Validation");

            // Surrounding white space is trimmed, so the terminal is looked up and saved without
            // it.
            String terminalIdentity = requestMessage.Message.Info.Terminal.Trim();

            if (!payAtTableApi.TerminalsExists(terminalIdentity))
            {
                LogHandler.LogWarning("Card Terminal not defined " + terminalIdentity);

                if (payAtTableApi.AnyUnusedLicenses())
                {
                    payAtTableApi.SaveTerminal(new PayAtTableApi.Models.Terminal
                    {
                        Enabled = true,
                        TerminalId = terminalIdentity
                    });
                }
                else
                {
                    // The request frame is reused as the reply, turned into a response packet
                    // carrying the close-connection flag.
                    requestMessage.Connection = (int)MessageFrame.EConnectionDirection.CONNECTION_CLOSE;
                    requestMessage.IsRequestPacket = false;

                    Message responseMessage = new Message
                    {
                        Direction = "Response",
                        ID = requestMessage.Message.ID,
                        Info = requestMessage.Message.Info,
                        Status = new Status
                        {
                            Result = "1",
                            Text = PayAtTableStrings.Error_NoLicensesAvailable 
                        }
                    };

                    requestMessage.DataString = Handlers.SerializationHandler.SerializeToXmlString(responseMessage);
                    requestMessage.DataLength = requestMessage.DataString.Length;
                    requestMessage.Message = responseMessage;
                    
                    SendResponseMessage(networkStream, requestMessage);
                    
                    return false;
                }
            }

            loginterminal = payAtTableApi.GetTerminalByTerminalId(terminalIdentity);
            // An empty Login only logs a warning and leaves loginuser as it was.
            if (string.IsNullOrEmpty(requestMessage.Message.Info.Login))
            {
                LogHandler.LogWarning("User missing in XML info ***");
            }
            else if (requestMessage.Message.Info.Login == "0")
            {
                // Login "0" is the general user and is recorded as no specific user.
                LogHandler.LogInfo(String.Format("General User '{0}' is in use ", requestMessage.Message.Info.Login));
                loginuser = null;
            }
            else
            {
                // The local store is searched first; if the user is missing there, the POS user of
                // that name is converted through the pay-at-table API, and the log line is written
                // whether or not that gives a user.
                loginuser = payAtTableApi.GetUserByName(requestMessage.Message.Info.Login);
                if (loginuser == null)
                {
                    loginuser = payAtTableApi.GetUserFromKassaUser(pckassaChecks.GetUserByName(requestMessage.Message.Info.Login));
                    LogHandler.LogInfo("User updated from PC KASSA USER  Login " + requestMessage.Message.Info.Login);
                }

                if (loginuser == null)
                {
                    LogHandler.LogWarning("User not defined " + requestMessage.Message.Info.Login);
                }

            }
            return loginterminal != null;
        }

        /// <summary>
        /// Runs on the client thread. Setup and the frame read run as two tasks and both must
        /// finish before validation, since validation needs payAtTableApi and the frame. Requests
        /// fall through a chain of kind checks: the listing, lock, unlock, pay, receipt and
        /// change-amount handlers fill responseMessage, which is serialized and sent once at the
        /// end, while the backup command and unsupported kinds reply from the request frame and
        /// return early.
        /// </summary>
        private void HandleIncommingRequest()
        {
            try
            {
                NetworkStream networkStream = clientSocket.GetStream();

                Task setUpClient = new Task(() => SetupClient());
                Task<MessageFrame> reqMessageTask = new Task<MessageFrame>(() =>
                    {
                        return ConvertToRequestMessage(networkStream);
                    });

                setUpClient.Start();
                reqMessageTask.Start();
                // If either task throws, WaitAll raises an AggregateException, which the catch
                // below turns into an error reply.
                Task.WaitAll(setUpClient, reqMessageTask);
                
                MessageFrame requestMessage = reqMessageTask.Result;

                // A null frame means an error reply has already gone out; after a false validation
                // either the no-licence reply was sent or nothing is sent, so nothing more happens
                // here.
                if (requestMessage == null || !ValidationOfTerminalIdAndUser(networkStream, requestMessage))
                {
                    return;
                }

                LogHandler.LogInfo(requestMessage.Message.Direction + " - " + requestMessage.Message.ID + " From: " + InfoLogin);
                if (settings.LoggingEnabled)
                {
                    LogHandler.LogRequest(requestMessage.Message, requestMessage.Message.ID);
                }

                // A fresh frame rather than the request frame; only ApplicationType is copied over
                // before sending.
                MessageFrame responseMessage = new MessageFrame();


                if(requestMessage.IsChecks())
                {
                    responseMessage.Message = HandleGetOpenReceipts(requestMessage.Message);
                }
                else if (requestMessage.IsLock())
                {
                    HandleLockRequest(networkStream, requestMessage, responseMessage);
                }
                else if (requestMessage.IsUnLock())
                {
                    HandleUnlockRequest(networkStream, requestMessage, responseMessage);
                }
                else if (requestMessage.IsPay())
                {
                    HandlePayRequest(requestMessage, responseMessage);
                }
                else if (requestMessage.IsReceipt() || requestMessage.IsPreReceipt())
                {
                    HandleRequestReceipt(requestMessage, responseMessage);
                }
                else if (requestMessage.IsChangeAmount())
                {
                    HandleRequestChangeAmount(requestMessage, responseMessage);
                }
                else if (requestMessage.IsInternalCMDDoBackupOfDB())
                {
                     // The backup command is answered with status 101 and a fixed text, reusing
                     // the request frame as the reply with the close-connection flag.
                     LogHandler.LogInfo(String.Format("Internal {0} {1} ", requestMessage.Message.Direction, requestMessage.Message.ID));

                    requestMessage.Connection = (int)MessageFrame.EConnectionDirection.CONNECTION_CLOSE;
                    requestMessage.IsRequestPacket = false;
                    Message responseMessageOk = new Message
                    {
                        Direction = "Response",
                        ID = requestMessage.Message.ID,
                        Info = requestMessage.Message.Info,
                        Status = new Status
                        {
                            Result = "101",     // Call Responses Internal CMD
                            Text = "BACKUP STARTED"
                        }
                    };

                    requestMessage.DataString = Handlers.SerializationHandler.SerializeToXmlString(responseMessageOk);
                    requestMessage.Message = responseMessageOk;
                    SendResponseMessage(networkStream, requestMessage);
                    return;

                }
                else
                {
                    // Every other kind gets status 100 with the not-supported text.
                    LogHandler.LogError(requestMessage.Message.Direction + " " + requestMessage.Message.ID + " " + 
                        PayAtTableStrings.Error_MessageNotSupported);

                    requestMessage.Connection = (int)MessageFrame.EConnectionDirection.CONNECTION_CLOSE;
                    requestMessage.IsRequestPacket = false;
                    Message responseMessageNotOk = new Message
                    {
                        Direction = "Response",
                        ID = requestMessage.Message.ID,
                        Info = requestMessage.Message.Info,
                        Status = new Status
                        {
                            Result = "100",
                            Text = PayAtTableStrings.Error_MessageNotSupported
                        }
                    };

                    requestMessage.DataString = Handlers.SerializationHandler.SerializeToXmlString(responseMessageNotOk);
                    requestMessage.Message = responseMessageNotOk;
                    SendResponseMessage(networkStream, requestMessage);
                    return;
                }
                
                // Only the application type comes from the request; the other header fields keep
                // the MessageFrame defaults.
                responseMessage.ApplicationType = requestMessage.ApplicationType;
                responseMessage.DataString = Handlers.SerializationHandler.SerializeToXmlString(responseMessage.Message);
                SendResponseMessage(networkStream, responseMessage);
            }
            catch (Exception ex)
            {
                LogHandler.LogError(ex);
                // The send is guarded on its own because the stream may already be closed, for
                // instance when the failure came after a reply was written.
                try
                {
                    SendErrorResponse(clientSocket.GetStream(), "**** Exception: " + ex.Message);
                }
                catch (Exception sendex)
                {
                    LogHandler.LogError(sendex);
                }
            }
        }

        /// <summary>
        /// Builds the list of open checks for the terminal. The POS open checks and the local
        /// in-process receipts load in parallel; each POS check that also has a local receipt gets
        /// its amount reduced by what has been paid, or is marked for removal when closed or fully
        /// paid. Receipts locked by this terminal are then put at the front and checks at zero or
        /// below are dropped. An empty result is reported as NoChecksFound with Data set to null.
        /// </summary>
        private Message HandleGetOpenReceipts(Message requestMessage)
        {
            Message responseMessage = new Message
            {
                Direction = "Response",
                ID = requestMessage.ID,
                Info = requestMessage.Info,
                Status = new Status
                {
                    Result = "0"
                }
            };

            // The first data element must be a UserRequest; the cast throws for any other type.
            UserRequest reqdata = (UserRequest)requestMessage.Data[0];

            if (reqdata == null)
            {
                responseMessage.SetErrorType(Message.MessageErrorType.MissingData);
                return responseMessage;
            }

            Task<List<ParkedReciept>> loadNotaInProcess = new Task<List<ParkedReciept>>(() =>
            {
                return payAtTableApi.GetAllOpenReciepts();
            });

            Task<List<Data>> loadAllNotas = new Task<List<Data>>(() =>
            {
                // WorkStationId is read on the task's thread, so loginterminal must already be
                // set, which validation does before this handler runs.
                return pckassaChecks.GetOpenChecksFromParkedReceipts(reqdata, WorkStationId);
            });


            loadNotaInProcess.Start();
            loadAllNotas.Start();
            Task.WaitAll(loadNotaInProcess, loadAllNotas);
            
            try
            {
                responseMessage.Data = loadAllNotas.Result;
            }
            catch (Exception ex)
            {
                Handlers.LogHandler.LogError(ex);
                responseMessage.Data = null;
            }

            if (responseMessage.Data == null || responseMessage.Data.Count == 0)
            {
                responseMessage.SetErrorType(Message.MessageErrorType.NoChecksFound);
                responseMessage.Data = null;
                return responseMessage;
            }
            
            LogHandler.LogStatus(" LoadNotaInProcess  ");
            List<ParkedReciept> openinprocess = loadNotaInProcess.Result;

            LogHandler.LogStatus(" CheckNotaInProcess  ");
            int ToBeRemoved = 0;
            // Every element is cast to Check, so the POS list may hold only checks; Amount is an
            // integer string in hundredths.
            foreach (Check nota in responseMessage.Data)
            {
                ParkedReciept notaInProcess = FindNotaInList(openinprocess, nota.ChkID);
                if (notaInProcess != null)
                {
                    // This clears any local lock on matched receipts, and
                    // AddLockedChecksInProcessByTerminal below reads the same objects, so it only
                    // adds locked receipts that did not match a POS check here.
                    ToBeRemoved += CheckNotaInProcess(nota, notaInProcess); 
                }
            }

            LogHandler.LogStatus("AddLockedChecksInProcessByTerminal");
            AddLockedChecksInProcessByTerminal(responseMessage.Data, openinprocess);

            // The removal pass runs only when something was marked; it walks backwards so RemoveAt
            // does not shift items still to be checked, and it drops any check at zero or below,
            // including ones inserted above.
            if (ToBeRemoved > 0)
            {
                LogHandler.LogStatus("  " + ToBeRemoved.ToString() + " CHECKS TO BE REMOVED");

                for (int i = responseMessage.Data.Count - 1; i >= 0; i--)
                {
                    if (Convert.ToInt32(((Check)responseMessage.Data[i]).Amount) <= 0)
                    {
                        responseMessage.Data.RemoveAt(i);
                    }
                 }
            }

            if (responseMessage.Data.Count == 0)
            {
                responseMessage.SetErrorType(Message.MessageErrorType.NoChecksFound);
                responseMessage.Data = null;
            }
            return responseMessage;
        }
                
        /// <summary>
        /// Linear search on LopNr; returns the first match or null.
        /// </summary>
        private ParkedReciept FindNotaInList(List<ParkedReciept> openinprocess, int ChkID)
        {
            foreach (ParkedReciept nota in openinprocess)
            {
                if (nota.LopNr == ChkID)
                {
                    return nota;
                }
            }
            return null;
        }

        /// <summary>
        /// Reconciles one POS check with its local receipt and returns 1 when the check should be
        /// removed, else 0. A local lock found here is cleared and saved. A closed receipt sets the
        /// amount to -9999 so the removal pass drops it. Otherwise the paid total in hundredths is
        /// subtracted: Amount "25000" with TotPaid 100.00 becomes "15000", and with TotPaid 250.00
        /// it becomes "0" and counts for removal.
        /// </summary>
        private int CheckNotaInProcess(Check nota, ParkedReciept ActNota)
        {
            int cDeletedCount = 0;

            if (ActNota.Locked)
            {
                LogHandler.LogWarning("CHK " + nota.ChkID.ToString() + " Was Locked ");

                ActNota.Locked = false;
                payAtTableApi.UpdateParkedReciept(ActNota);
            }

            if (ActNota.IsClosed)
            {
                LogHandler.LogWarning("CHK " + nota.ChkID.ToString() + " Closed As " + ActNota.RecieptNumber.ToString());
                nota.Amount = "-9999";
                cDeletedCount++;
            }
            else
            {
                int total = Convert.ToInt32(nota.Amount);
                int left = total - Convert.ToInt32(ActNota.TotPaid * 100);

                // Unchanged when nothing has been paid, so untouched checks are neither rewritten
                // nor logged.
                if (left != total)
                {
                    nota.Amount = left.ToString();
                    LogHandler.LogStatus("CHK " + nota.ChkID.ToString() + " In Pay Process New Amount " + nota.Amount);                    
                    if (left <= 0)
                    {
                        cDeletedCount++;
                        LogHandler.LogError("CHK " + nota.ChkID.ToString() + " Needs to be saved " + ActNota.RecieptNumber.ToString());
                    }
                }
            }
            return cDeletedCount;
        }

        /// <summary>
        /// Puts a check entry at the front of the list for each locked local receipt whose locking
        /// terminal is the logged-in one. The amount is what is left to pay in hundredths, e.g.
        /// 87.5 left gives "8750", and refunds get transaction type "1". Receipts locked by other
        /// terminals are only logged.
        /// </summary>
        private void AddLockedChecksInProcessByTerminal(List<Data> messagedata, List<ParkedReciept> openChecks)
        {
            if (openChecks != null)
            {
                foreach (ParkedReciept nota in openChecks)
                {

                    if (nota.Locked)
                    {
                        // Needs LockedByTerminal set on every locked receipt and loginterminal set
                        // by validation.
                        if (nota.LockedByTerminal.Id == loginterminal.Id)
                        {
                            messagedata.Insert(0, new Check
                            {
                                Amount = Convert.ToInt32(nota.TotLeftToPay * 100).ToString(),
                                Text = nota.Name.Trim(),
                                TransactionType = nota.IsRefund ? "1" : "0",
                                ReceiptNro = nota.LopNr.ToString(),
                                ChkID = nota.LopNr
                            });

                            LogHandler.LogInfo(
                                string.Format(" ADD locked ID {0} - {1} user {2} Pay {3} ({4})",
                                    nota.LopNr, nota.Name.Trim(),
                                    nota.User == null ? "?" : nota.User.UserName,
                                    nota.TotLeftToPay.ToString(cValueFormat),
                                    nota.Amount.ToString(cValueFormat)));
                        }
                        else
                        {
                            LogHandler.LogStatus("NOTA " + nota.LopNr.ToString() + " Is Locked By " + nota.InfoUpdatesBy);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the reply for a single-check request: same ID and Info, status 0, and one Check
        /// carrying only the request's ChkID. The lock, unlock, pay, change-amount and receipt
        /// handlers fill in this Check or append receipt rows after it, and set an error type on
        /// the message when they fail.
        /// </summary>
        public Message CreateResponseMessageForNota(Message requestMessage)
        {
            // The first data element of the request must be a Check.
            Check notaDataIn = (Check)requestMessage.Data[0];

            Message responseMessage = new Message
            {
                Direction = "Response",
                ID = requestMessage.ID,
                Info = requestMessage.Info
            };

            responseMessage.Status = new Status
            {
                Result = "0"
            };

            responseMessage.Data = new List<Data>
            {
                new Check
                {
                    ChkID = notaDataIn.ChkID
                }
            };

            LogHandler.LogInfo(responseMessage.ID + " Check " + notaDataIn.ChkID.ToString());
            return responseMessage;
        }

        /// <summary>
        /// Answers how much is left to pay, in hundredths, as NewAmount. A locked local receipt
        /// uses its own total and payments; otherwise a closed one is an error and an open one uses
        /// the POS total less anything already paid locally. Example: TotSum 300.00 and TotPaid
        /// 120.00 give "18000". Continue is "1" unless the amount is zero or below, in which case
        /// it is "0" with the already-paid text and the interruption is logged.
        /// </summary>
        private void HandleRequestChangeAmount(MessageFrame requestMessage, MessageFrame responseMessage)
        {
            responseMessage.Message = CreateResponseMessageForNota(requestMessage.Message);
            Check notaDataOut = (Check)responseMessage.Message.Data[0];

            ParkedReciept nota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);

            if (nota != null && nota.Locked)
            {
                // Both sides are converted to hundredths before subtracting, so the result is a
                // whole number.
                int sum = Convert.ToInt32(nota.TotSum * 100);
                int paid = Convert.ToInt32(nota.TotPaid * 100);
                int ToPay = sum - paid;

                notaDataOut.NewAmount = ToPay.ToString(); 
                LogHandler.LogInfo(notaDataOut.ChkID.ToString() + " " + responseMessage.Message.ID + " = " + notaDataOut.NewAmount);
            }
            else 
            {
                if (nota != null && nota.IsClosed)
                {
                    responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsClosed);
                }
                else
                {
                    PCKassaAPI.ParkedReciept notaKassa = pckassaChecks.GetParkedReciept(notaDataOut.ChkID);

                    if (notaKassa == null)
                    {
                        responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckNotFound);
                    }
                    else
                    {
						int PaidAmount = 0;
						
                        if (nota != null)
                        {
							PaidAmount = Convert.ToInt32(nota.TotPaid * 100);
                             
                        }
						
						int ToPay = Convert.ToInt32(notaKassa.TotSum * 100) - PaidAmount;
                        notaDataOut.NewAmount = ToPay.ToString(); 

                        LogHandler.LogInfo(notaDataOut.ChkID.ToString() + " " + responseMessage.Message.ID + " PCKASSA Amount = " + notaDataOut.NewAmount);


                    }
                }
            }

            // Continue is set only on success, so error replies carry none.
            if (!responseMessage.Message.HasError())
            {
                notaDataOut.Continue = "1";
                if (Convert.ToInt32(notaDataOut.NewAmount) <= 0)
                {
                    notaDataOut.Continue = "0";
                    notaDataOut.InfoText = PayAtTableStrings.Message_CheckPaid;
                    LogHandler.LogWarning(" **** Interrupt transaction " + notaDataOut.ChkID.ToString() + " " + notaDataOut.InfoText);
                }

            }
        }

        /// <summary>
        /// Locks a check for the logged-in terminal in both the POS and the local store. When no
        /// local receipt exists or it is unlocked, the POS copy decides: missing means closed,
        /// locked by another workstation means CheckIsLocked, otherwise the local copy is created
        /// from or refreshed by the POS copy and both are locked. A local receipt already locked by
        /// this terminal is accepted as it is; one locked by another terminal gives CheckIsLocked.
        /// Any exception becomes GeneralFailure.
        /// </summary>
        private void HandleLockRequest(NetworkStream networkStream, MessageFrame requestMessage, MessageFrame responseMessage)
        {
            responseMessage.Message = CreateResponseMessageForNota(requestMessage.Message);

            try
            {
                Check notaDataOut = (Check)responseMessage.Message.Data[0];
                ParkedReciept nota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);

                if (nota == null || nota.Locked == false)  // Not in Process or unlocked 
                {
                    PCKassaAPI.ParkedReciept notaKassa = pckassaChecks.GetParkedReciept(notaDataOut.ChkID);
                    if (notaKassa == null)   // Not found
                    {
                        LogHandler.LogWarning(notaDataOut.ChkID.ToString() + " Is Alraeady closed i kassan");
                        responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsClosed);
                    }
                    else if (notaKassa.IsLocked && WorkStationId != notaKassa.LockedByTeminalId)  // But Locked in kassa
                    {
                        // A POS lock held by this same workstation does not block, so a terminal
                        // can lock again a check its workstation already holds in the POS.
                        LogHandler.LogWarning(String.Format("*** ID {0} - {1} *** Is Locked by POS {2}", notaKassa.Id, notaKassa.Name.Trim(), notaKassa.LockedByTeminalId));
                        responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsLocked);
                    }
                    else  if (nota == null)
                    {
                        // The POS receipt is saved locally and read back, so the lock fields are
                        // set on the stored record.
                        payAtTableApi.SaveParkedReciept(notaKassa);
                        nota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);
                        if(nota == null)
                        {
                            responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckUnableToLock);
                        } 
                        else 
                        {
							pckassaChecks.LockParkedReciept(notaDataOut.ChkID, WorkStationId);
							nota.Locked = true;
							// -1 marks a freshly taken local copy; HandlePayRequest resets it to
							// 0, a booked sale sets 1 and each printed receipt adds 1.
							nota.RecieptPrinted = -1;
							nota.LockedByTerminal = loginterminal;
							nota.LockedByUser = loginuser;
							payAtTableApi.UpdateParkedReciept(nota);
                        }
                    }
                    else
                    {

                        // Update Amount
                        if (nota.Amount != notaKassa.Amount
                            || nota.DiscountAmount != notaKassa.DiscountAmount
                            || nota.TotSum != notaKassa.TotSum
                            || nota.ParkedRecieptDepartments.Count != notaKassa.ParkedRecieptDepartments.Count)
                        {
                            // The local copy is refreshed from the POS when amount, discount,
                            // total or the number of rows differ.
                            LogHandler.LogStatus("*** Updating Check " + notaKassa.Id.ToString() + "  " + nota.Amount.ToString("N2") + " => " + notaKassa.Amount.ToString("N2"));
                            payAtTableApi.UpdateParkedReciept(notaKassa);
                        }

                        nota.Locked = true;
                        nota.LockedByTerminal = loginterminal;
                        nota.LockedByUser = loginuser;
                        // Here the local fields are set before the POS lock; on both paths the
                        // local copy is saved last.
                        pckassaChecks.LockParkedReciept(notaDataOut.ChkID, WorkStationId);
                        payAtTableApi.UpdateParkedReciept(nota);
                    }
                }
                else if (nota.LockedByTerminal.Id != loginterminal.Id)
                {
                    // Locked locally by another terminal; the same terminal falls through with no
                    // error and keeps its lock.
                    responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsLocked);

                    LogHandler.LogStatus(" NOTA " + notaDataOut.ChkID.ToString() + responseMessage.Message.ErrorText());
                    LogHandler.LogStatus(" LogIn Info " + InfoLogin + " Locked By " + nota.InfoUpdatesBy);
                }
            }
            catch(Exception ex) 
            {
                responseMessage.Message.SetErrorType(Message.MessageErrorType.GeneralFailure);
                LogHandler.LogError(ex);
            }
        }

        /// <summary>
        /// Releases a check. A closed receipt returns CheckIsClosed and locks the POS copy for this
        /// workstation; an open one goes through UnlockAndSaveNota even when already unlocked, so a
        /// fully paid check is still booked as a sale then. No local receipt gives CheckNotFound.
        /// </summary>
        private void HandleUnlockRequest(NetworkStream networkStream, MessageFrame requestMessage, MessageFrame responseMessage)
        {
            responseMessage.Message = CreateResponseMessageForNota(requestMessage.Message);
            Check notaDataOut = (Check)responseMessage.Message.Data[0];

            ParkedReciept nota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);

            if (nota != null)
            {
                if (nota.IsClosed)
                {
                    responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsClosed);
                    pckassaChecks.LockParkedReciept(nota.LopNr, WorkStationId);
                }
                else
                {
                    if (nota.Locked == false)
                    {
                        LogHandler.LogWarning(responseMessage.Message.ID + " " + notaDataOut.ChkID.ToString() + " Is Alraeady unlocked");
                    }
                    UnlockAndSaveNota(nota);
                }
            }
            else
            {
                responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckNotFound);
            }
        }

        /// <summary>
        /// Records one payment on a locked local receipt and reports what is left. The transaction
        /// is appended before the totals are read, so totals computed from the transaction list
        /// include it. Left to pay above zero gives Closed "0" and AmountDue; otherwise Closed "1"
        /// with ChangeAmount, or with no change the paid-minus-sum difference stored as Rounding on
        /// the transaction. The UnLock flag then decides whether the receipt stays locked or goes
        /// to UnlockAndSaveNota.
        /// </summary>
        private void HandlePayRequest(MessageFrame requestMessage, MessageFrame responseMessage)
        {
            responseMessage.Message = CreateResponseMessageForNota(requestMessage.Message);
            Check notaDataOut = (Check)responseMessage.Message.Data[0];

            ParkedReciept ActNota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);
            if (ActNota == null)
            {
                responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckNotFound);
                return;
            }

            // Payments are accepted only on a receipt locked through HandleLockRequest.
            if (ActNota.Locked == false)
            {
                responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckNotLocked);
                return;
            }

            Check notaDataIn = (Check)requestMessage.Message.Data[0];

            PcKassaServerApi.Models.PaymentTransaction transaction = ParseToPaymentTransaction(requestMessage.Message);

            if (ActNota.PaymentTransactions == null)
            {
                ActNota.PaymentTransactions = new List<PcKassaServerApi.Models.PaymentTransaction>();
            }
            ActNota.PaymentTransactions.Add(transaction);

            Console.WriteLine(" Paid Amount: " + transaction.Amount.ToString(cValueFormat));
            if (transaction.Tip > 0)
            {
                Console.WriteLine(" Tip        : " + transaction.Tip.ToString(cValueFormat));
            }
            Console.WriteLine(" Reference  : " + transaction.Reference);
            Console.WriteLine(" Type       : " + transaction.CardType);
            Console.WriteLine(" AID        : " + transaction.CardAID);

            Console.WriteLine(" Total Paid : " + ActNota.TotPaid.ToString(cValueFormat));
            Console.WriteLine(" Change     : " + ActNota.TotChange.ToString(cValueFormat));
            Console.WriteLine(" To Pay     : " + ActNota.TotLeftToPay.ToString(cValueFormat));

            if (ActNota.TotLeftToPay > 0)
            {
                notaDataOut.Closed = "0";
                // Example: 45.5 left to pay gives AmountDue "4550".
                notaDataOut.AmountDue = Convert.ToInt32(ActNota.TotLeftToPay * 100).ToString();
                LogHandler.LogStatus(" Send Left To Pay " + notaDataOut.AmountDue);
            }
            else
            {
                notaDataOut.Closed = "1";
                if (ActNota.TotChange > 0)
                {
                    notaDataOut.ChangeAmount = Convert.ToInt32(ActNota.TotChange * 100).ToString();
                    LogHandler.LogStatus(" Send Change " + notaDataOut.ChangeAmount);
                }
                else
                {
                    // Rounding is paid minus sum, e.g. 300.00 paid against a sum of 299.75 gives
                    // 0.25.
                    transaction.Rounding = ActNota.TotPaid - ActNota.TotSum;
                }
            }

            // Reset to 0 after every payment; a booked sale sets it to 1 and receipt printing
            // counts up from there.
            ActNota.RecieptPrinted = 0;
            // Any UnLock value other than "true" in any case keeps the lock and forces Closed back
            // to "0", so the terminal is told the check is still open even when fully paid.
            if (notaDataIn.UnLock.ToLower().CompareTo("true") != 0)
            {
                ActNota.Locked = true;
                notaDataOut.Closed = "0";
                LogHandler.LogStatus(" *** STILL LOCKED *** PAY: " + ActNota.TotLeftToPay.ToString(cValueFormat));
            }
            else 
            {
                ActNota.Locked = false;
            }
            payAtTableApi.UpdateParkedReciept(ActNota);

            // Saved first with the new lock state; UnlockAndSaveNota then releases the POS lock
            // and books the sale when the final payment is done.
            if (ActNota.Locked == false)
            {
                UnlockAndSaveNota(ActNota);
            }
        }
        
        /// <summary>
        /// Releases a check and, once its final payment is done, books it as a POS sale. Booking
        /// builds a Sales object from the local receipt (payments, cashier, customer, rows ordered
        /// by SnInlastKonfId), repairs quantities, adds the tip row and saves through the POS
        /// server API. Only when that succeeds are the receipt number and control data copied back,
        /// the POS receipt finalized and the local copy saved.
        /// </summary>
        private void UnlockAndSaveNota(ParkedReciept ActNota)
        {
            // Check not locked and save to parked reciepts
            if (ActNota.Locked)
            {
                ActNota.Locked = false;
                payAtTableApi.UpdateParkedReciept(ActNota);
            }

            int LockedForWorkStation = -1;
            // PaymentTransactions must not be null here. The POS lock is released with -1 when
            // there are no payments and with this workstation's id when there are some.
            if (ActNota.PaymentTransactions.Count > 0)
            {
                LogHandler.LogStatus(String.Format("{0} Parked Reciepts In Process {1} paymenet", ActNota.LopNr, ActNota.PaymentTransactions.Count));
                LockedForWorkStation = WorkStationId;
            }
            pckassaChecks.UnlockParkedReciept(ActNota.LopNr, LockedForWorkStation);

            // if Sale is finished go ahead and store sales,  
            if (ActNota.IsFinalPaymentDone)
            {
                // check of not already saved by any other workstation

                PCKassaAPI.ParkedReciept ParkedInShop = pckassaChecks.GetParkedReciept(ActNota.LopNr);

                // When the POS no longer holds the parked receipt nothing is booked; the local
                // copy stays unlocked with its payments.
                if(ParkedInShop==null)
                {
                    Console.WriteLine("**** SOMETHING ROTTEN OR HAVE WE MOVED IT ******");
                    return;
                }
                
                // Ok so now we want to store the sales  
                ActNota.ResetRecieptAmount();
                var Sale = new PCKassaAPI.Sales
                {
                    RecieptNumber = 0,              // ska slås upp i databasen
                    ControlCode = "",
                    RecieptCode = "",
                    SalesDate = DateTime.Now,
                    Sale = true,
                    Currency = 0,
                    RefundCode = "",
                    Status = 1,
                    WorkstationId = WorkStationId,
                    RecieptInfo = RecieptInfo
                };

                // Each transaction becomes one payment line with its Amount and POS payment type;
                // the Tip field is not part of these lines, and AddDepartmentForTip books tips as
                // a row when a tip department is set.
                Sale.PaymentTypes = ActNota.PaymentTransactions.Select(t => new PCKassaAPI.PaymentType
                {
                    Amount = t.Amount,
                    Type = t.KassaPaymentType
                }
                ).ToList();


                Sale.CardInfo = null;

                // The cashier is the user who last updated the receipt; when there is none the POS
                // receipt's user is used further down.
                Sale.Cashier = ActNota.UpdatesByUser==null? null : new PCKassaAPI.User
                {
                    Id = ActNota.UpdatesByUser.PCKassaId,
                    Email = ActNota.UpdatesByUser.Email,
                    FullName = ActNota.UpdatesByUser.FullName,
                    Password = ActNota.UpdatesByUser.Password,
                    PersonalCard = ActNota.UpdatesByUser.PersonalCard,
                    Signature = ActNota.UpdatesByUser.Signature,
                    UserName = ActNota.UpdatesByUser.UserName
                };

                // Customer fields are copied one by one, with the local customer's PCKassaId as
                // the id.
                Sale.Customer = ActNota.Customer == null ? null : new PCKassaAPI.Customer
                {
                    Id = ActNota.Customer.PCKassaId,
                    Points = ActNota.Customer.Points,
                    Address = ActNota.Customer.Address,
                    BonusCard = ActNota.Customer.BonusCard,
                    LastName = ActNota.Customer.LastName,
                    Newsletter = ActNota.Customer.Newsletter,
                    CellPhone = ActNota.Customer.CellPhone,
                    DeliveryTerms = ActNota.Customer.DeliveryTerms,
                    Email = ActNota.Customer.Email,
                    DeliveryCity = ActNota.Customer.DeliveryCity,
                    DeliveryAddress = ActNota.Customer.DeliveryAddress,
                    City = ActNota.Customer.City,
                    Creditlimit = ActNota.Customer.Creditlimit,
                    CustomerNumber = ActNota.Customer.CustomerNumber,
                    FirstName = ActNota.Customer.FirstName,
                    Note = ActNota.Customer.Note,
                    OrgNumber = ActNota.Customer.OrgNumber,
                    PaymentTerms = ActNota.Customer.PaymentTerms,
                    Company = ActNota.Customer.Company,
                    CreditOk = ActNota.Customer.CreditOk,
                    DeliveryPostNumber = ActNota.Customer.DeliveryPostNumber,
                    DeliveryType = ActNota.Customer.DeliveryType,
                    Fax = ActNota.Customer.Fax,
                    PostNumber = ActNota.Customer.PostNumber,
                    Reference = ActNota.Customer.Reference,
                    Telephone = ActNota.Customer.Telephone
                };

                // Rows follow SnInlastKonfId, the order the receipt printout also uses, and each
                // keeps the local row's LopNr as its id.
                Sale.SalesDepartments = ActNota.ParkedRecieptDepartments.OrderBy(art=>art.SnInlastKonfId).Select(y => new PCKassaAPI.SalesDepartment(
                    "",
                    1,
                    true,
                    0,
                    0,
                    0,
                    true,
                    "0%",
                    "0%",
                    "0%",
                    0,
                    0)
                {
                    AlternateDepartment = null,
                    Id = y.LopNr,
                    IncomeAccount = y.IncomeAccount,
                    Name = y.Name,
                    ProfitCenter = y.ProfitCenter,
                    Vat = y.Vat,
                    VatAccount = y.VatAccount,
                    Amount = y.Amount,
                    Discount = y.TotDiscountInMoney,
                    NetSum = y.NetSum,
                    Text = y.IsTextRow,
                    VatSum = y.VatSum,
                    SalesItem = y.ParkedRecieptItem == null ? null : new PCKassaAPI.SalesItem
                    {
                        ItemNumber = y.ParkedRecieptItem.ItemNumber,
                        OrderPoint = y.ParkedRecieptItem.OrderPoint,
                        OrderQuantity = y.ParkedRecieptItem.OrderQuantity,
                        PercentDiscount = y.ParkedRecieptItem.PercentDiscount,
                        SellPrice = y.ParkedRecieptItem.SellPrice,
                        StaffInfo = y.ParkedRecieptItem.StaffInfo,
                        StorageAmount = y.ParkedRecieptItem.StorageAmount,
                        StorageDate = (y.ParkedRecieptItem.StorageDate ?? DateTime.MinValue) == DateTime.MinValue ? (DateTime?)null : y.ParkedRecieptItem.StorageDate,
                        Unit = y.ParkedRecieptItem.Unit,
                        WebItem = y.ParkedRecieptItem.WebItem,
                        Barcode = y.ParkedRecieptItem.Barcode,
                        BuyPrice = y.ParkedRecieptItem.BuyPrice,
                        CatalogueNumber = y.ParkedRecieptItem.CatalogueNumber,
                        Description = y.ParkedRecieptItem.Description,
                        DetailedDescription = y.ParkedRecieptItem.DetailedDescription,
                        Extra1 = y.ParkedRecieptItem.Extra1,
                        Extra2 = y.ParkedRecieptItem.Extra2,
                        Extra3 = y.ParkedRecieptItem.Extra3,
                        Extra4 = y.ParkedRecieptItem.Extra4,
                        Extra5 = y.ParkedRecieptItem.Extra5,
                        Extra6 = y.ParkedRecieptItem.Extra6,
                        Extra7 = y.ParkedRecieptItem.Extra7,
                        Extra8 = y.ParkedRecieptItem.Extra8,
                        Extra9 = y.ParkedRecieptItem.Extra9,
                        Id = y.ParkedRecieptItem.LopNr
                    }
                }
                ).ToList();

                // Falls back to the POS copy's user and customer when the local receipt has none.
                if (Sale.Cashier == null) { Sale.Cashier = ParkedInShop.User; }
                if (Sale.Customer == null) { Sale.Customer = ParkedInShop.Customer; }


                // Runs before the decimal fix, so zero and negative quantities are repaired or
                // dropped while the quantities are still unchanged.
                SaleCheckForDuplicateArticles(Sale);

                // Now fix removed decimals
                foreach (var y in Sale.SalesDepartments)
                {
                    // A quantity with a fraction of at least 0.01 is folded into the row: NetSum
                    // and VatSum are scaled by it, the quantity becomes 1 and the original is kept
                    // in DecimalAmount. Example: Amount 1.5 with NetSum 40 and VatSum 10 becomes
                    // Amount 1, NetSum 60, VatSum 15, DecimalAmount 1.5. A fraction below 0.01
                    // truncates to 0 and the row is left alone.
                    if ((int)((y.Amount - decimal.Truncate(y.Amount)) * 100) > 0)
                    {
                        y.DecimalAmount = y.Amount;
                        y.NetSum = y.NetSum * y.DecimalAmount;
                        y.VatSum = y.VatSum * y.DecimalAmount;
                        y.Amount = 1;
                        
                        y.NetSum = Math.Round(y.NetSum,4);
                        y.VatSum = Math.Round(y.VatSum,4);
                        y.DecimalAmount = Math.Round(y.DecimalAmount,4);

                    }
                }


                // The tip row is added after the decimal fix, so it keeps quantity 1 with the tip
                // as its net sum.
                if (DepartmentForTip != null)
                {
                    AddDepartmentForTip(ActNota, Sale);
                }


			    // Sale, transactions, customer bonus, org number and workstation go to the POS
			    // server API; failure is read from HasError after the call.
			    pcKassaServerApi.SaveTransactions(
			        Sale,
			        ActNota.PaymentTransactions,
			        Convert.ToInt32(ActNota.CustomerBonus),
			        CompanyInfo.OrgNumber,
			        WorkStationId.ToString()
                    );
			
			    // On failure the local receipt keeps its payments and stays unlocked, with no
			    // receipt number copied back and nothing finalized in the POS.
			    if (pcKassaServerApi.HasError)
			    {
			        Handlers.LogHandler.LogWarning("*** SaveTransactions *** " + pcKassaServerApi.LastErrorMessage);
			        return;
			    }
			
                // Receipt number and control data are read back from Sale after saving;
                // RecieptNumber was 0 going in.
                ActNota.RecieptNumber = Sale.RecieptNumber;
                ActNota.ControlUnit = Sale.RecieptInfo.ControlUnitId;
                ActNota.ControlCode = Sale.ControlCode;
                ActNota.RecieptCode = Sale.RecieptCode;
			
			    ActNota.Locked = false;
                // 1 means booked; the next receipt request prints and raises it to 2, after which
                // copies are refused.
                ActNota.RecieptPrinted = 1;
			
			    LogHandler.LogStatus("---- SALE SAVED ---- AS REF:" + ActNota.RecieptNumber.ToString() + " " + Sale.SalesDate.ToString()+
			        " Sum " + Sale.TotalSum.ToString(cValueFormat));

                // The POS parked receipt is finalized before the local copy is saved.
                pckassaChecks.FinalizeParkedReciept(ActNota.LopNr);
			    payAtTableApi.UpdateParkedReciept(ActNota);
			
			}
        }

        /// <summary>
        /// Adds one row for the total tip over all transactions, booked on the configured tip
        /// department with quantity 1, the tip as NetSum and no VAT. Example: tips of 10.00 and
        /// 5.00 give one row with NetSum 15.00; no row is added when the total is zero or below.
        /// </summary>
        private void AddDepartmentForTip(ParkedReciept ActNota, Sales sale)
        {
            if (DepartmentForTip == null)
            {
                return;
            }
            
            decimal TipAmount = 0;
            foreach(var trans in ActNota.PaymentTransactions)
            {
                TipAmount+=trans.Tip;
            }

            if (TipAmount > 0)
            {
                // Same constructor shape as the sale rows, with empty strings where those pass
                // "0%".
                PCKassaAPI.SalesDepartment tipItem = new SalesDepartment("", 1, true, 0, 0, 0, true, "", "", "", 0, 0);
                
                tipItem.AlternateDepartment = DepartmentForTip.AlternateDepartment;
                tipItem.Id = DepartmentForTip.Id;
                tipItem.IncomeAccount =  DepartmentForTip.IncomeAccount;
                tipItem.Name = DepartmentForTip.Name;
                tipItem.ProfitCenter = DepartmentForTip.ProfitCenter;
                tipItem.Vat = DepartmentForTip.Vat;
                tipItem.VatAccount =  DepartmentForTip.VatAccount;

                tipItem.Amount = 1;
                tipItem.Discount = 0;
                tipItem.NetSum = TipAmount;
                tipItem.Text = false;
                tipItem.VatSum = 0;

                tipItem.SalesItem = null;

                sale.SalesDepartments.Add(tipItem);
            }
        }

        /// <summary>
        /// Repairs rows whose quantity is zero or below, walking from the last row up so a removal
        /// does not disturb rows still to visit. A text row just gets quantity 1. An item row
        /// borrows one unit from an earlier row with the same department id and item id whose
        /// quantity is above 1: quantities 3 and 0 become 2 and 1, keeping the total at 3. A row
        /// that finds no such donor is removed.
        /// </summary>
        private void SaleCheckForDuplicateArticles(PCKassaAPI.Sales sale)
        {
            for (int i = sale.SalesDepartments.Count - 1; i >= 0; i--)
            {
                SalesDepartment line = sale.SalesDepartments[i];

                if (line.Amount <= 0)    // It should be larger then 0 quantity, else we try to remove it or correct it 
                {
                    if (line.Text)        // If it is a text line, make it a 1 qty line
                    {
                        line.Amount = 1;
                    }
                    else                // Else try to find a matching article for roundings 
                    {
                        // Earlier rows without an item are skipped; the first earlier item row
                        // that does not match ends the search, while a match with quantity 1 or
                        // less lets it go on further up.
                        for (int j = i - 1; line.Amount <= 0 && j >= 0; j--)
                        {
                            SalesDepartment prev = sale.SalesDepartments[j];

                            if (prev.SalesItem != null)
                            {
                                if (prev.Id == line.Id && line.SalesItem != null && prev.SalesItem.Id == line.SalesItem.Id)
                                {
                                    if (prev.Amount > 1)
                                    {
                                        prev.Amount--;
                                        line.Amount = 1;
                                        // Setting j to -1 ends the loop; the line's amount is now
                                        // 1, so the loop condition would end it too.
                                        j = -1;
                                    }
                                }
                                else
                                {
                                    j = -1;     // No match so stop the search
                                }

                            }
                        }
                        // If it is still 0 remove it
                        if (line.Amount <= 0)
                        {
                            line.Amount = 1;
                            sale.SalesDepartments.Remove(line);
                        }
                    }

                }

            }
        }


        /// <summary>
        /// Builds the payment record from a pay request. The first data element is the Check with
        /// amounts in hundredths; customer and control receipts are picked out of the data list
        /// when it has more than one element. The issuer code sets the payment and card type, and
        /// the receipt texts are copied with blank lines thinned and searched for a card
        /// identifier.
        /// </summary>
        private PcKassaServerApi.Models.PaymentTransaction ParseToPaymentTransaction(Message message)

        {
            Check check = (Check)message.Data[0];
            CustomerReceipt customerReciept = null;
            ControlReceipt controlReciept = null;

            // Types are matched exactly, and for a repeated type the last element wins.
            if(message.Data.Count>1)
            {
                foreach(Data data in message.Data)
                {
                    if(data.GetType() == typeof(CustomerReceipt))
                    {
                        customerReciept = (CustomerReceipt)data;
                    }
                    else if (data.GetType() == typeof(ControlReceipt))
                    {
                        controlReciept = (ControlReceipt)data;
                    }
                }
            }

            // Amount, tip and withdrawal arrive in hundredths: "12550" becomes 125.50. The record
            // is marked successful and stamped with this workstation and the request's terminal,
            // login and sales point.
            PcKassaServerApi.Models.PaymentTransaction transaction = new PcKassaServerApi.Models.PaymentTransaction
            {
                Supplier = "Nets P@T'",  
                Successful = true,
                TerminalId = WorkStationId.ToString(),
                PaymentTerminal = message.Info.Terminal,
                PaymentSign = message.Info.Login,
                PaymentSalesPoint = message.Info.SalesPoint,
                CreatedDate = DateTime.Now,
                Amount = 0.01M * Convert.ToInt32(check.Amount),
                Tip = 0.01M * Convert.ToInt32(check.Tip),
                Withdrawal = 0.01M * Convert.ToInt32(check.Surcharge),
                Reference = check.ArchiveID
            };

            int issuer = Convert.ToInt32(check.IssuerID);
            // Listed issuer codes map to a fixed payment type and card type name, with several
            // pairs of codes sharing a mapping.
            switch (issuer)
            {
                case 31:                // Extern Contant
                case 201:
                    transaction.PaymentType = "CASH";   
                    transaction.CardType = "";
                    break;
                case 202:
                    transaction.PaymentType = "COUPON"; 
                    transaction.CardType = "COUPON";
                    break;
                case 1:                 // Dankort
                case 30:                // Extern Dankort
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "BANKAXEPT";
                    break;
                case 3:
                case 39:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "VISA";
                    break;
                case 4:
                case 40:
                    transaction.PaymentType = "EFT";
                    transaction.CardType = "MASTERCARD";
                    break;
                case 5:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "AMEX";
                    break;
                case 6:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "DINERS";
                    break;
                case 14:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "MAESTRO";
                    break;
                case 17:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "STATOIL";
                    break;
                case 20:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "SHELL";
                    break;
                case 38:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "SWEDBANK";
                    break;
                case 50:
                    transaction.PaymentType = "EFT";    
                    transaction.CardType = "DANCARD";
                    break;
                default:                //70 - Equal, 71 - In Nets, 72 - Gothia 
                    // An unlisted code keeps the raw issuer id as card type and counts as a card
                    // payment only when receipt lines came with the request.
                    transaction.CardType = check.IssuerID;
                    if ((customerReciept != null && customerReciept.ReceiptLine != null && customerReciept.ReceiptLine.Count > 0)
                            || (controlReciept != null && controlReciept.ReceiptLine != null && controlReciept.ReceiptLine.Count > 0))
                    {
                        transaction.PaymentType = "EFT";
                    }
                    else
                    {
                        transaction.PaymentType = "OTHER";
                    }
                    break;
            }
            
            // Starts empty and takes the first matching receipt row below; customer rows win over
            // control rows because they are scanned first and only an empty value is overwritten.
            transaction.CardAID = "";

            string prevrow = "";
            if (customerReciept != null && customerReciept.ReceiptLine != null && customerReciept.ReceiptLine.Count > 0)
            {
                transaction.CustomerRecieptRow = new List<PcKassaServerApi.Models.CustomerRecieptRow>();
                foreach (String rowtext in customerReciept.ReceiptLine)
                {
                    // Keeps every non-blank row, and a blank row only when it is first or the
                    // previous row, trimmed, was blank too. Example: "A", "", "", "B" gives "A",
                    // "", "B".
                    if (rowtext.Length > 0 || prevrow.Length == 0)
                    {
                        transaction.CustomerRecieptRow.Add(new PcKassaServerApi.Models.CustomerRecieptRow
                        {
                            Row = rowtext.TrimEnd()
                        });
                        if (transaction.CardAID.Length == 0 && rowtext.Contains("AID:"))
                        {
                            // The text after the first AID: marker, trimmed, e.g. "AID: 1234"
                            // gives "1234".
                            transaction.CardAID = rowtext.Substring(rowtext.IndexOf("AID:") + 4).Trim();
                        }
                    }
                    prevrow = rowtext.TrimEnd();
                }

            }
            // Reset so blank-line thinning for the control receipt starts fresh.
            prevrow = "";
            if (controlReciept != null && controlReciept.ReceiptLine != null && controlReciept.ReceiptLine.Count > 0)
            {
                transaction.ControlRecieptRow = new List<PcKassaServerApi.Models.ControlRecieptRow>();
                foreach (String rowtext in controlReciept.ReceiptLine)
                {
                    if (rowtext.Length > 0 || prevrow.Length == 0)
                    {
                        transaction.ControlRecieptRow.Add(new PcKassaServerApi.Models.ControlRecieptRow
                        {
                            Row = rowtext.TrimEnd()
                        });
                        if (transaction.CardAID.Length == 0 && rowtext.Contains("REF:"))
                        {
                            // Reached only when the customer receipt gave no AID; the whole
                            // trimmed row containing REF: is used.
                            transaction.CardAID = rowtext.Trim();
                        }
                    }

                    prevrow = rowtext.TrimEnd();
                }
            }

            return transaction;
        }

        /// <summary>
        /// Returns receipt rows after the reply's Check. Without a local receipt the POS copy is
        /// printed as a pre-receipt, or CheckNotFound is set when that is missing too. A
        /// pre-receipt for a closed check is refused. A receipt for a finished or closed check
        /// prints the full receipt while RecieptPrinted is 1 or less; an open check gets a
        /// partial-payment summary instead.
        /// </summary>
        private void HandleRequestReceipt(MessageFrame requestMessage, MessageFrame responseMessage)
        {
            responseMessage.Message = CreateResponseMessageForNota(requestMessage.Message);
            Check notaDataOut = (Check)responseMessage.Message.Data[0];

            ParkedReciept ActNota = payAtTableApi.GetParkedRecieptByCheckId(notaDataOut.ChkID);
            PCKassaAPI.ParkedReciept  ParkedNotaKassa = null;

            if (ActNota == null)
            {
                ParkedNotaKassa = pckassaChecks.GetParkedReciept(notaDataOut.ChkID);
                if(ParkedNotaKassa==null)
                {
                    responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckNotFound);
                    return;
                }
                AddPreReceiptInfoParkedNota(ParkedNotaKassa, responseMessage.Message.Data);
                return;
            }

            if (requestMessage.IsPreReceipt())
            {
                if (ActNota.IsClosed)
                {
                    responseMessage.Message.SetErrorType(Message.MessageErrorType.CheckIsClosed);
                    return;
                }
                AddReceiptInfo(ActNota, responseMessage.Message.Data);
            }
            else
            {
                if (ActNota.IsFinalPaymentDone || ActNota.IsClosed)
                {
                    // A closed receipt that still shows something left to pay is logged as an
                    // error but printed anyway.
                    if (ActNota.IsFinalPaymentDone == false)
                    {
                        LogHandler.LogError("CHECK IS CLOSED AS " + ActNota.RecieptNumber.ToString() + " LEFT TO PAY " + ActNota.TotLeftToPay.ToString(cValueFormat));
                    }

                    // A booked sale has 1 here, so one receipt is allowed (raising it to 2) and
                    // the next request is refused with CleanCashError and a fixed status text.
                    if (ActNota.RecieptPrinted > 1)
                    {
                        LogHandler.LogWarning("*** CHECK IS ALREADY PRINTED *** Reciept copy is not allowed use normal cash register for print copy Check " + ActNota.RecieptNumber.ToString() + 
                            " Print Outs " + ActNota.RecieptPrinted.ToString());
                        responseMessage.Message.SetErrorType(Models.Message.MessageErrorType.CleanCashError);
                        responseMessage.Message.Status.Text = "Kvitto kopia EJ tillåtet använd kassa";
                        return;
                    }
                    
                    // Counted before the rows are built and saved after them.
                    ActNota.RecieptPrinted += 1;
                    AddReceiptInfo(ActNota, responseMessage.Message.Data);

                    payAtTableApi.UpdateParkedReciept(ActNota);
                }
                else
                {
                    AddReceiptInfoPartialPayment(ActNota, responseMessage.Message.Data);
                  
                }
            }
            return;
           
        }

        /// <summary>
        /// Sets CleanCashError with a fixed status text on the reply message.
        /// </summary>
        private static void SetCleanCashErrorForRecieptRequest(MessageFrame responseMessage)
        {
            responseMessage.Message.SetErrorType(Models.Message.MessageErrorType.CleanCashError);
            responseMessage.Message.Status.Text = "CleanCash PROBLEM - kan inte hantera kvitto förfrågan";
        }

        /// <summary>
        /// Writes the full receipt for a local receipt: a pre-receipt banner when open, shop
        /// header, date and reference, item rows with merged duplicates, an optional tip row,
        /// totals, payments by type, rows per VAT rate and a footer that is the pre-receipt notice
        /// for open checks or the control code and unit for booked ones.
        /// </summary>
        private void AddReceiptInfo(ParkedReciept ActNota, List<Data> datanode)
        {
            string cText = new string('.', cRowSizeNormal);

            if (ActNota.IsClosed == false)
            {
                AddPreReceiptHeaderFooter(datanode, true);
            }

            AddReceiptHeader(datanode);
            AddRecieptRow(datanode, "");
            AddRecieptRow(datanode, ActNota.Created.ToString());

            // A closed receipt shows its receipt number; an open one shows its LopNr as a work
            // reference.
            if (ActNota.IsClosed)
            {
                AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_Signature, ActNota.UpdatesByUser == null ? "" : ActNota.UpdatesByUser.Signature));
                AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_ReferenceAndPosNo, ActNota.RecieptNumber.ToString(), WorkStationId.ToString()));
            }
            else
            {
                AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_WorkReferenceAndPosNo, ActNota.LopNr.ToString(), WorkStationId.ToString()));
            }

            AddRecieptRow(datanode, "");
            AddRecieptRow(datanode, cText);


            if (ActNota.ParkedRecieptDepartments != null && ActNota.ParkedRecieptDepartments.Count > 0)
            {
                ActNota.ResetRecieptAmount();

                // A deferred query: Count() and ElementAt() below run it again, and since it
                // yields the same row objects, RecieptAmount changes made in one pass are seen by
                // later ones.
                var thisdata = from artdata in ActNota.ParkedRecieptDepartments
                               orderby artdata.SnInlastKonfId
                               select artdata;

                // Art util och pant check 
                int l = 0;
                foreach (var x in thisdata)
                {
                    l++;
                    // For each visible row with SnEnhetArtId 0, later rows up to the next text row
                    // with the same LopNr and ItemCompareId are merged into it: its RecieptAmount
                    // rises by one per match and the matched row's is set to 0. l is the 1-based
                    // position of x, so the scan starts at the row right after it.
                    if (!x.IsHiddenInReciept && x.SnEnhetArtId == 0)
                    {
                        for (int i = l; i < thisdata.Count(); i++)
                        {
                            var test = thisdata.ElementAt(i);
                            if (test.IsTextRow)         // Stop if other Row is textRow
                            {
                                i = thisdata.Count();
                            }
                            else if (test.LopNr == x.LopNr
                                && x.ItemCompareId == test.ItemCompareId
                                )
                            {
                                x.RecieptAmount++;
                                test.RecieptAmount = 0;
                            }
                        }
                    }
                }
                foreach (var artdata in thisdata)
                {
                    if (!artdata.IsHiddenInReciept)
                    {
                        if (artdata.IsTextRow)
                        {
                            // Text rows whose SnInlastKonf contains $TO are not printed.
                            if (!artdata.SnInlastKonf.Contains("$TO"))
                            {
                                AddRecieptRow(datanode, artdata.Name);
                            }
                        }
                        else
                        {
                            
                            if (artdata.ParkedRecieptItem != null)
                            {
                                AddRecieptRow(datanode, artdata.ParkedRecieptItem.Description);
                            }
                            else
                            {
                                AddRecieptRow(datanode, artdata.Name);
                            }

                            // The unit price is net plus VAT with any discount added back, a
                            // percent discount being grossed up. Example: 80.00 after 20 percent
                            // gives 80 / 0.8 - 80 = 20 added back, so 100.00 is shown; with
                            // RecieptAmount 2 the row reads "  2 x 100.00" with 200.00 at the
                            // right.
                            decimal itemsum = artdata.NetSum + artdata.VatSum;

                            if (artdata.Discount != 0)
                            {
                                decimal discountamount = artdata.Discount;
                                if (artdata.DiscountType == DiscountType.Percent)
                                {
                                    discountamount = itemsum / ((100 - artdata.Discount) * 0.01M) - itemsum;
                                }
                                itemsum += discountamount;
                            }

                            String s1 = "  " + artdata.RecieptAmount.ToString("0.####") + " x " + itemsum.ToString(cValueFormat);

                            itemsum *= artdata.RecieptAmount;
                            itemsum = Math.Round(itemsum, 4);
                            
                            AddRecieptRow(datanode,
                                BuildSummaryText(cRowSizeNormal, s1, itemsum.ToString(cValueFormat))
                                );
                        }
                    }
                }
            }

            // With a tip department the tip gets its own row, is added to the payable total and to
            // the 0 percent sum; without one it shows only as an extra amount line.
            decimal totTip = 0;
            if (DepartmentForTip != null && ActNota.TotTip != 0)
            {
                totTip = ActNota.TotTip;
                AddRecieptRow(datanode, DepartmentForTip.Name);
                String s1 = "  1 x " + totTip.ToString(cValueFormat);
                AddRecieptRow(datanode,
                    BuildSummaryText(cRowSizeNormal, s1, totTip.ToString(cValueFormat))
                    );
            }

            AddRecieptRow(datanode, cText);

            int rowsize = cRowSizeNormal;

            if (ActNota.DiscountAmount != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_Discount, ActNota.DiscountAmount);
            }

            // The payable line includes the tip only when the tip row was printed.
            if (totTip != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_Total, ActNota.FullSum);
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_ToPay, ActNota.FullSum + totTip);
            }
            else
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_ToPay, ActNota.FullSum);
            }

            AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_VatAmount, ActNota.TotVat);

            // Each payment type is listed only when its total is non-zero.
            decimal Breakdown = ActNota.TotPaidByType(PcKassaServerApi.Models.PaymentTransaction.TypeOfPayment.CARD);
            if (Breakdown != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_CardPayment, Breakdown);
            }
            Breakdown = ActNota.TotPaidByType(PcKassaServerApi.Models.PaymentTransaction.TypeOfPayment.COUPON);
            if (Breakdown != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_Coupon, Breakdown);
            }
            Breakdown = ActNota.TotPaidByType(PcKassaServerApi.Models.PaymentTransaction.TypeOfPayment.CASH);
            if (Breakdown != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_Cash, Breakdown);
            }
            Breakdown = ActNota.TotPaidByType(PcKassaServerApi.Models.PaymentTransaction.TypeOfPayment.OTHER);
            if (Breakdown != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_OtherPayment, Breakdown);
            }

            if (ActNota.TotChange != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_Change, ActNota.TotChange);
            }

            // A tip with no tip department is listed after the payments as an extra amount.
            if (totTip == 0 && ActNota.TotTip != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_ExtraAmount, ActNota.TotTip);
            }
            if (ActNota.TotLeftToPay != 0)
            {
                AddRecieptRowSummaryText(datanode, rowsize, PayAtTableStrings.Reciept_LeftToPay, ActNota.TotLeftToPay);
            }

            AddRecieptRow(datanode, cText);

            // One block per VAT rate; AddMomsRow skips rates with a zero sum and relabels 12 and 6
            // when IsMomsLandNO is set.
            AddMomsRow(datanode, 25, ActNota.Sum25, ActNota.Vat25);
            AddMomsRow(datanode, 12, ActNota.Sum12, ActNota.Vat12);
            AddMomsRow(datanode, 6, ActNota.Sum6, ActNota.Vat6);
            AddMomsRow(datanode, 0, ActNota.Sum0 + totTip, ActNota.Vat0);

            // An open check ends with the not-a-receipt notice and org number; a booked sale
            // without a control code gets just the org number; one with a control code gets that
            // code wrapped at 24 characters, the control unit, the org number and any receipt
            // code.
            if (ActNota.IsClosed == false)
            {
                AddPreReceiptHeaderFooter(datanode, false);    // add footer as a part of header since it is not downloaded to printer

                AddRecieptRow(datanode, "");
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_OrgNumber + CompanyInfo.OrgNumber));
            }
            else if (ActNota.ControlCode == null || ActNota.ControlCode.Length == 0)    // No CleanCash integration 
            {
                AddRecieptRow(datanode, "");
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_OrgNumber + CompanyInfo.OrgNumber));

            }
            else
            {
                if (ActNota.ControlCode != null && ActNota.ControlCode.Length > 0)
                {
                    AddRecieptRow(datanode, "");
                    AddRecieptRow(datanode, PayAtTableStrings.Reciept_ControlCode);
                    AddLongText(datanode, ActNota.ControlCode);
                }

                AddRecieptRow(datanode, "");
                AddRecieptRow(datanode, PayAtTableStrings.Reciept_ControlUnit);
                AddRecieptRow(datanode, ActNota.ControlUnit);

                AddRecieptRow(datanode, "");
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_OrgNumber + CompanyInfo.OrgNumber));
                if (ActNota.RecieptCode != null && ActNota.RecieptCode.Length > 0)
                {
                    AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_RecieptCode + ActNota.RecieptCode));
                }
            }
            AddReceiptFooter(datanode);
        }

    /// <summary>
    /// Summary printed after a part payment: the full sum, what was left before the last payment,
    /// that payment, and its time and reference when a last transaction exists.
    /// </summary>
    private void AddReceiptInfoPartialPayment(ParkedReciept ActNota, List<Data> datanode)
        {
            string cText = new string('.', cRowSizeNormal);
            AddRecieptRow(datanode, cText);

            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_PartialPayment));

            AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_WorkReferenceAndPosNo, ActNota.LopNr.ToString(), WorkStationId.ToString()));

            AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_TotalToPay, ActNota.FullSum.ToString(cValueFormat)+"kr"));

			// The last payment is added back: 200.00 left after a 100.00 payment shows 300.00 as
			// left before it.
			decimal LeftToPayBefore = ActNota.TotLeftToPay+ActNota.LastPayment;
            AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_ToPay, LeftToPayBefore.ToString(cValueFormat)+"kr"));
            AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_PaidAmount, ActNota.LastPayment.ToString(cValueFormat)+"kr"));
	
            if (ActNota.LastTransaction != null)
            {
                AddRecieptRow(datanode, ActNota.LastTransaction.CreatedDate.ToString());
                AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_RecieptCode, ActNota.LastTransaction.Reference));
            }

            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_OpenCheck));

            AddRecieptRow(datanode, cText);
        }

        
        /// <summary>
        /// Pre-receipt from the POS copy when no local receipt exists. Rows print with their own
        /// quantities, without the merging AddReceiptInfo does, and the reference uses the terminal
        /// id stored on the POS receipt rather than WorkStationId.
        /// </summary>
        private void AddPreReceiptInfoParkedNota(PCKassaAPI.ParkedReciept ActNota, List<Data> datanode)
        {
            string cText = new string('.', cRowSizeNormal);

            AddPreReceiptHeaderFooter(datanode, true);
            
            AddRecieptRow(datanode, "");
            AddReceiptHeader(datanode);
            AddRecieptRow(datanode, "");
            AddRecieptRow(datanode, ActNota.Created.ToString());
            AddRecieptRow(datanode, String.Format(PayAtTableStrings.Reciept_WorkReferenceAndPosNo, ActNota.LopNr.ToString(), ActNota.TeminalId.ToString()));

            AddRecieptRow(datanode, "");
            AddRecieptRow(datanode, cText);

            if (ActNota.ParkedRecieptDepartments != null && ActNota.ParkedRecieptDepartments.Count > 0)
            {
                var thisdata = from artdata in ActNota.ParkedRecieptDepartments
                               orderby artdata.SnInlastKonfId
                               select artdata; 

                foreach (var artdata in thisdata)
                {
                    if (!artdata.IsHiddenInReciept)
                    {

                        if (artdata.IsTextRow)
                        {
                            if (!artdata.SnInlastKonf.Contains("$TO"))
                            {
                                AddRecieptRow(datanode, artdata.Name);
                            }
                        }
                        else
                        {
                            if (artdata.ParkedRecieptItem != null)
                            {
                                AddRecieptRow(datanode, artdata.ParkedRecieptItem.Description);
                            }
                            else
                            {
                                AddRecieptRow(datanode, artdata.Name);
                            }

                            decimal itemsum = artdata.NetSum + artdata.VatSum;

                            if (artdata.Discount != 0)
                            {
                                decimal discountamount = artdata.Discount;
                                if (artdata.DiscountType == PCKassaAPI.DiscountType.Percent)
                                {
                                    discountamount = itemsum / ((100 - artdata.Discount) * 0.01M) - itemsum;
                                }
                                itemsum += discountamount;
                            }
 
                            String s1 = "  " + artdata.RecieptAmount.ToString("0.####") + " x " + itemsum.ToString(cValueFormat);
                            itemsum = itemsum * artdata.RecieptAmount;
                            itemsum = Math.Round(itemsum,4);

                            AddRecieptRow(datanode,
                                BuildSummaryText(cRowSizeNormal, s1, itemsum.ToString(cValueFormat))
                                );

                        }
                    }
                }
            }

            AddRecieptRow(datanode, cText);

            if (ActNota.DiscountAmount != 0)
            {
                AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_Discount,  AmountAndCurrency(ActNota.DiscountAmount)));
            }

            // Only this pre-receipt rounds the payable total; AddReceiptInfo prints FullSum as it
            // is.
            decimal totalToPayByCustomer = Round50(ActNota.TotSum);
            AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_ToPay,  AmountAndCurrency(totalToPayByCustomer)));

            AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, PayAtTableStrings.Reciept_VatAmount,  AmountAndCurrency(ActNota.TotVat)));

            
            AddRecieptRow(datanode, cText);

            AddMomsRow(datanode, 25, ActNota.Sum25, ActNota.Vat25);
            AddMomsRow(datanode, 12, ActNota.Sum12, ActNota.Vat12);
            AddMomsRow(datanode, 6, ActNota.Sum6, ActNota.Vat6);
            AddMomsRow(datanode, 0, ActNota.Sum0, ActNota.Vat0);

            AddPreReceiptHeaderFooter(datanode, false);    // add footer as a part of header since it is not downloaded to printer

            AddRecieptRow(datanode, "");
            AddReceiptFooter(datanode);

        }


        /// <summary>
        /// Rounds to the nearest half unit with quarters going up: 123.74 gives 123.99 / 0.5 =
        /// 247.98, truncated to 247, so 123.50; 123.75 gives exactly 248, so 124.00.
        /// </summary>
        private decimal Round50(decimal decimalNumber)
        {
            return Math.Truncate((decimalNumber + 0.25M) / 0.5M)*0.5M;
        }

        /// <summary>
        /// The first header row is sized by its length: up to 12 characters it is centred in 12 and
        /// printed double width, up to 15 it is centred in 15 and bold, longer ones print at normal
        /// width. Without receipt info one bold placeholder line is printed instead.
        /// </summary>
        private void AddReceiptHeader(List<Data> datanode)
        {
            if (RecieptInfo == null)
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, "** Zalnovio AB **"), true, false, false, false);
                return;
            }
            if (RecieptInfo.HeaderRow1.Length <= cRowSizeNormal / 2)
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal / 2, RecieptInfo.HeaderRow1), false, true, false, false);
            }
            else if (RecieptInfo.HeaderRow1.Length <= cRowSizeBold)
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeBold, RecieptInfo.HeaderRow1), true, false, false, false);
            }
            else
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.HeaderRow1));
            }

            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.HeaderRow2));
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.HeaderRow3));
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.HeaderRow4));
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.HeaderRow5));
        }

        /// <summary>
        /// Three centred footer rows, or one blank row when receipt info is missing.
        /// </summary>
        private void AddReceiptFooter(List<Data> datanode)
        {
            if (RecieptInfo == null)
            {
                AddRecieptRow(datanode, "");
                return;
            }
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.FooterRow1));
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.FooterRow2));
            AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, RecieptInfo.FooterRow3));
        }

        /// <summary>
        /// Puts the pre-receipt title (as header) or the not-valid notice (as footer) between two
        /// rows of 24 asterisks.
        /// </summary>
        private void AddPreReceiptHeaderFooter(List<Data> datanode, bool AsHeader)
        {
            string line = new string('*', cRowSizeNormal);

            AddRecieptRow(datanode, line);
            if (AsHeader)
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_PreReciept));
            }
            else
            {
                AddRecieptRow(datanode, BuildCenterText(cRowSizeNormal, PayAtTableStrings.Reciept_NotValidAsReciept));
            }
            
            AddRecieptRow(datanode, line);
        }

        /// <summary>
        /// Every printed row goes through here as a ReceiptLine; style flags are set to the string
        /// "True" only when asked for and otherwise left unset. Rows are echoed to the console when
        /// the process runs interactively.
        /// </summary>
        private void AddRecieptRow(List<Data> datanode, String rowtext, bool bold = false, bool doublewidth = false, bool doubleheigth = false, bool condenced = false)
        {
            var recieptLine = new ReceiptLine
            {
                Text = rowtext
            };
            if (bold)
            {
                recieptLine.Bold = "True";
            }
            if (doublewidth)
            {
                recieptLine.DoubleWidth = "True";
            }
            if (doubleheigth)
            {
                recieptLine.DoubleHeigth = "True";
            }
            if (condenced)
            {
                recieptLine.Condenced = "True";
            }
            datanode.Add(recieptLine);
            
            if (Environment.UserInteractive)
            {
                Console.WriteLine(recieptLine.Text);
            }
        }

        /// <summary>
        /// Splits text into 24-character rows: 50 characters give rows of 24, 24 and 2.
        /// </summary>
        private void AddLongText(List<Data> datanode, String s)
        {
            if (s.Length <= cRowSizeNormal)
            {
                AddRecieptRow(datanode, s);
            }
            else
            {
                int i = 0;
                while (i < s.Length)
                {
                    int len = cRowSizeNormal;
                    if (i + len > s.Length)
                    {
                        len = s.Length - i;
                    }
                    AddRecieptRow(datanode, s.Substring(i, len));
                    i += cRowSizeNormal;
                }
            }
        }

        /// <summary>
        /// Skips a rate whose sum is zero. Net is sum minus VAT: sum 125.00 with VAT 25.00 gives
        /// net 100.00. Sums under 10000 get a header row and one three-column row; larger ones get
        /// one summary row per figure.
        /// </summary>
        private void AddMomsRow(List<Data> datanode, int inmomsfield, decimal sum, decimal vat)
        {
            if (sum == 0)
            {
                return;
            }
            int momsfield = inmomsfield;
         
            // Only the printed rate label changes; the sums and VAT passed in stay as they are.
            if(IsMomsLandNO)
            {
                if (momsfield == 12)
                {
                    momsfield = 15;
                }
                else if (momsfield == 6)
                {
                    momsfield = 10;
                }
            }
        

            decimal netto = sum - vat;
            if (sum < 10000)
            {
                AddRecieptRow(datanode, BuildColumnText(cRowSizeNormal, momsfield.ToString() + "% " + PayAtTableStrings.Reciept_VatHeader, PayAtTableStrings.Reciept_VatHeaderNet, PayAtTableStrings.Reciept_VatHeaderValue));
                AddRecieptRow(datanode, BuildColumnText(cRowSizeNormal, vat.ToString(cValueFormat), netto.ToString(cValueFormat), sum.ToString(cValueFormat)));
            }
            else
            {
                AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, momsfield.ToString() + "% " + PayAtTableStrings.Reciept_VatHeader, vat.ToString(cValueFormat)));
                AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, "    " + PayAtTableStrings.Reciept_VatHeaderNet, netto.ToString(cValueFormat)));
                AddRecieptRow(datanode, BuildSummaryText(cRowSizeNormal, "    " + PayAtTableStrings.Reciept_VatHeaderValue, sum.ToString(cValueFormat)));
            }
        }

        /// <summary>
        /// Right-aligns three values to the ends of the row's thirds. Each Insert pushes the
        /// padding spaces right and the final Substring cuts them off. Example at width 24:
        /// "25.00", "100.00", "125.00" give "   25.00  100.00  125.00". Only the first position is
        /// clamped at 0, so the second and third values must fit before their end columns.
        /// </summary>
        private string BuildColumnText(int rowsize, string sMoms, string sNetto, string sValue)
        {
            String s = new string(' ', rowsize);
            int col = rowsize / 3;

            return s.Insert(Math.Max(0, col - sMoms.Length), sMoms).Insert((2 * col) - sNetto.Length, sNetto).Insert(rowsize - sValue.Length, sValue).Substring(0, rowsize);

        }

        /// <summary>
        /// Pads on the left only: at width 24 "TOTAL" is padded to 14 characters, i.e. 9 spaces;
        /// text wider than the row comes back unchanged.
        /// </summary>
        private string BuildCenterText(int rowsize, string sCenterText)
        {
            return sCenterText.PadLeft((rowsize + sCenterText.Length) / 2);

        }

        /// <summary>
        /// Left text at the start and right text ending at the row width: "Total" and "125.00" at
        /// width 24 give "Total", 13 spaces, "125.00". If the left text reaches past where the
        /// right one starts, the right text lands inside it, which AddRecieptRowSummaryText avoids
        /// by splitting rows.
        /// </summary>
        private string BuildSummaryText(int rowsize, string sLeft, string sRight)
        {
            String s = new string(' ', rowsize);
            return s.Insert(0, sLeft).Insert(rowsize - sRight.Length, sRight).Substring(0, rowsize);

        }

        /// <summary>
        /// One row when label plus amount are shorter than the row, otherwise the label on one row
        /// and the amount right-aligned on the next; a 20-character label with a 9-character amount
        /// takes two rows.
        /// </summary>
        private void AddRecieptRowSummaryText(List<Data> datanode, int rowsize, String sLeft, decimal amount)
        {
            string sRight = AmountAndCurrency(amount);
            if ((sLeft.Length + sRight.Length ) >= rowsize)
            {
                AddRecieptRow(datanode, BuildSummaryText(rowsize, sLeft, ""));
                AddRecieptRow(datanode, BuildSummaryText(rowsize, "", sRight));
            }
            else
            {
                AddRecieptRow(datanode, BuildSummaryText(rowsize, sLeft, sRight));
            }
            

        }

        /// <summary>
        /// The amount in two-decimal format followed by the currency text from the resources.
        /// </summary>
        private string AmountAndCurrency(decimal amount)
        {
            return (amount).ToString(cValueFormat) + PayAtTableStrings.Reciept_Currency;
        }


        /// <summary>
        /// Returns true for any receipt without looking at it.
        /// </summary>
        private bool IsCleanCashOnline(ParkedReciept ActNota)
        {
            return true;
        }

        /// <summary>
        /// Returns true without looking at the receipt.
        /// </summary>
        private bool GetRecieptControlCode(ParkedReciept ActNota)
        {
            return true;
        }

    /// <summary>
    /// Same as the overload above, for the POS receipt type: always true.
    /// </summary>
    private bool GetRecieptControlCode(PCKassaAPI.ParkedReciept ActNota)
        {
            return true;
        }

#endregion

    }
}
