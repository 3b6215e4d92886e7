/*
 * Opens one modeless window for the tool and reuses it on later runs while it stays open. The
 * static fields hold the window, its external event handler, the external event and the shared
 * session state. The state is created first, then the handler, the event and the window. All four
 * are cleared together when the window closes or a readiness check fails.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SmartRebar.Infrastructure;
using SmartRebar.UI;

namespace SmartRebar.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class SmartRebarCommand : IExternalCommand
    {
        private static MainWindow _window;
        private static SmartRebarExternalEventHandler _handler;
        private static ExternalEvent _externalEvent;
        private static SmartRebarSessionState _state;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // A window is already open, so the runtime is checked again and the existing
                // window is brought forward instead of a second one being built.
                if (_window != null)
                {
                    // If the re-check fails, its error goes back to Revit and the window is closed
                    // with any exception swallowed. The statics are then cleared so the next run
                    // takes the creation path.
                    if (_handler != null && !_handler.EnsureRuntimeReady(true, out var refreshError))
                    {
                        message = refreshError;
                        try
                        {
                            _window.Close();
                        }
                        catch
                        {
                        }

                        ResetSession();
                        return Result.Cancelled;
                    }

                    if (_window.WindowState == WindowState.Minimized)
                        _window.WindowState = WindowState.Normal;
                    _window.Activate();
                    return Result.Succeeded;
                }

                // The state comes first because the handler and the window both receive this same
                // instance.
                _state = new SmartRebarSessionState();
                _handler = new SmartRebarExternalEventHandler(_state);
                if (!_handler.EnsureRuntimeReady(true, out var error))
                {
                    message = error;
                    ResetSession();
                    return Result.Cancelled;
                }

                // The event is created only after the readiness check passes, so a failed check
                // leaves no event or window behind.
                _externalEvent = ExternalEvent.Create(_handler);
                _window = new MainWindow(_externalEvent, _handler, _state);
                _handler.SetWindow(_window);
                // Closing the window by any route clears every static.
                _window.Closed += (s, e) => ResetSession();
                // Show returns at once, so the window stays open after Execute ends.
                _window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static void ResetSession()
        {
            _window = null;
            _handler = null;
            _externalEvent = null;
            _state = null;
        }
    }
}
