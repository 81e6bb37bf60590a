/*
 * Reads a contactless card's UID through PC/SC and reports it through a callback. GetNFCCardId
 * lists the readers, connects to the first one that accepts, activates the card and sends the Get
 * Data command. A matching status word gives the hex UID; failures are logged and usually report
 * (null, null). If an exception escapes those steps, one retry disconnects, reconnects,
 * reactivates and resends the command. GetNFCCardId and StopNFCListening both disconnect and clear
 * the shared _reader field, each on its own task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using GS.Apdu;
using GS.PCSC;
using GS.SCard;
using GS.SCard.Const;
using GS.Util.Hex;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    /// <summary>
    /// Reads a contactless card's ID through PC/SC. _reader is shared, so StopNFCListening can
    /// disconnect it while a read is running.
    /// </summary>
    public class AccessCardService : IAccessCardService
    {
        private ILoggerService _loggerService;
        /// <summary>
        /// Null between reads. A read creates it, and both that read's finally block and
        /// StopNFCListening clear it.
        /// </summary>
        private PCSCReader _reader;

        private string _buffer = string.Empty;

        public AccessCardService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        /// <summary>
        /// Returns at once, before any card is read. The outcome arrives only through
        /// readNfcIdCallback, which gets (null, null) when no reader is found, none connects, or
        /// the retry fails.
        /// </summary>
        public void GetNFCCardId(Action<string, string> readNfcIdCallback)
        {
            // The work runs on a worker task, so readNfcIdCallback is called from that thread, not
            // the UI thread.
            Task.Factory.StartNew(() =>
            {
                // The outer try/finally wraps both catch blocks, so the reader is also
                // disconnected after a retry.
                try
                {
                    try
                    {
                        // Each call creates a fresh reader and overwrites any reference still held
                        // in _reader.
                        _reader = new PCSCReader();
                        var readers = _reader.SCard.ListReaders();
                        // Aggregate throws on an empty sequence, so this empty check must come
                        // before the reader list is logged.
                        if (readers.Length == 0)
                        {
                            _loggerService.Info(1, "ACCESSCARD", "No readers connected");
                            readNfcIdCallback(null, null);
                            return;
                        }
                        _loggerService.Info(1, "ACCESSCARD Reader LIST", readers.Aggregate((i, j) => i + "," + j));
                        // The context is set up only once at least one reader exists, and before
                        // any Connect is tried.
                        _reader.SCard.EstablishContext();

                        var connected = false;
                        // The first reader that accepts a connection is used. Failures are logged
                        // and the next reader is tried.
                        foreach (var readerName in readers)
                        {
                            try
                            {
                                _reader.Connect(readerName, SCARD_SCOPE.SYSTEM);
                                connected = true;
                                break;
                            }
                            catch (Exception ex)
                            {
                                _loggerService.Info(1, "ACCESSCARD", ExceptionUtil.GetMessage(ex));
                            }
                        }
                        if (!connected)
                        {
                            _loggerService.Info(1, "ACCESSCARD", "Failed to connect any reader");
                            readNfcIdCallback(null, null);
                            return;
                        }

                        // Shared mode lets other programs use the card at the same time, and T0 |
                        // T1 lets the card agree on either protocol.
                        _reader.ActivateCard(SCARD_SHARE_MODE.Shared, SCARD_PROTOCOL.T0 | SCARD_PROTOCOL.T1);

                        // PC/SC Get Data command for the card's UID. 0x9000 is the ISO 7816
                        // success status word.
                        var resp = _reader.Exchange("FF CA 00 00 00");
                        var sw12 = resp.SW1SW2;
                   
                        if (sw12 == 0x9000)
                        {
                            // Both callback arguments get the same hex UID. Any other status word
                            // returns without calling the callback.
                            readNfcIdCallback(HexFormatting.ToHexString(resp.Data, true), HexFormatting.ToHexString(resp.Data, true));
                        }
                    }
                    catch (WinSCardException ex)
                    {
                        // This catch sits above the general Exception catch; in the reverse order
                        // C# would reject it as unreachable. Status is printed as eight hex
                        // digits, so a status of 1 shows as 0x00000001.
                        _loggerService.Error("AccessCard WINSCARD",$"{ex.WinSCardFunctionName} Error 0x{ex.Status:X08}: {ex.Message}");
                        _loggerService.Error("AccessCard WINSCARD", ex);
                        //try to reconnect and re-execute
                        try
                        {
                            // Exactly one retry with the same command. It does not loop, and any
                            // exception inside it ends in the inner catches, which report (null,
                            // null).
                            _reader.Disconnect();
                            _reader.Connect();
                            _reader.ActivateCard();
                            var resp = _reader.Exchange("FF CA 00 00 00");
                            var sw12 = resp.SW1SW2;
                            // As in the first attempt, any other status word returns without
                            // calling the callback.
                            if (sw12 == 0x9000)
                            {
                                readNfcIdCallback(HexFormatting.ToHexString(resp.Data, true), HexFormatting.ToHexString(resp.Data, true));
                            }
                        }
                        catch (WinSCardException exInner)
                        {
                            _loggerService.Error("AccessCard WINSCARD INNER", exInner);
                            readNfcIdCallback(null, null);
                        }
                        catch (Exception exInner)
                        {
                            _loggerService.Error("AccessCard INNER", exInner);
                            readNfcIdCallback(null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Handles non-WinSCard exceptions with the same single retry as the catch
                        // above. Only the log tags differ.
                        _loggerService.Error("AccessCard GEN", ex);
                        //try to reconnect and re-execute
                        try
                        {
                            _reader.Disconnect();
                            _reader.Connect();
                            _reader.ActivateCard();
                            var resp = _reader.Exchange("FF CA 00 00 00");
                            var sw12 = resp.SW1SW2;
                            if (sw12 == 0x9000)
                            {
                                readNfcIdCallback(HexFormatting.ToHexString(resp.Data, true), HexFormatting.ToHexString(resp.Data, true));
                            }
                        }
                        catch (WinSCardException exInner)
                        {
                            _loggerService.Error("AccessCard WINSCARD GINNER", exInner);
                            readNfcIdCallback(null, null);
                        }
                        catch (Exception exInner)
                        {
                            _loggerService.Error("AccessCard GINNER", exInner);
                            readNfcIdCallback(null, null);
                        }
                    }
                }
                finally
                {
                    // The reader is always disconnected and cleared, whatever the outcome.
                    _reader?.Disconnect();
                    // Clearing the field means the next GetNFCCardId starts from a new reader, and
                    // StopNFCListening has nothing left to disconnect.
                    _reader = null;
                }
            });
        }

        private void MainWindow_TextInput(object sender, TextCompositionEventArgs e)
        {

        }

        /// <summary>
        /// Fire-and-forget: it returns before the disconnect happens, and errors from Disconnect
        /// are swallowed, so the caller never sees a failure.
        /// </summary>
        public void StopNFCListening()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // A read still running on the other task also disconnects and clears _reader
                    // in its own finally block.
                    _reader?.Disconnect();
                    _reader = null;
                }
                catch (Exception ex)
                {

                }

            });

        }
    }
}
