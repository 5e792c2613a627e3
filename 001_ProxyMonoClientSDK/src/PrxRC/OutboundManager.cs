/*
 * Routes mouse and keyboard input from the GUI to an outbound handler that writes it to the
 * attached stream, and picks the handler by screen protocol. Until a stream is attached, input
 * waits in a bounded queue. The Stream setter builds a handler and replays that queue in arrival
 * order. One lock guards all state, and a later SwitchMode replaces the handler for every message
 * sent after it.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Proxy.Mono.Gui.ProxyGui;

    public class OutboundManager
    {
        /// <summary>
        /// Non-null only while a stream is attached; SwitchMode builds no handler without it, so
        /// input is queued instead.
        /// </summary>
        BinaryWriter outgoingStreamWriter;
        IOutboundHandler outboundHandler;
        object outboundLock = new object();
        /// <summary>
        /// Input that arrived while no handler existed, oldest first; only the Stream setter drains
        /// it.
        /// </summary>
        Queue<IMessageStorage> storedMessages = new Queue<IMessageStorage>();
        /// <summary>
        /// Remembered across stream changes so that attaching a new stream rebuilds the same kind
        /// of handler; starts as DOS.
        /// </summary>
        ScreenProtocol lastMode;

        public OutboundManager()
        {
            this.outgoingStreamWriter = null;
            this.lastMode = ScreenProtocol.DOS;
        }


        public Stream Stream {
            set
            {
                lock (outboundLock)
                {
                    // A null stream detaches the handler and the writer, so later input is queued
                    // and SwitchMode builds no handler until a stream is attached.
                    if (value == null)
                    {
                        outboundHandler = null;
                        this.outgoingStreamWriter = null;
                        return;
                    }

                    // Each new stream gets a fresh writer, and SwitchMode hands it to a newly
                    // built handler, so the replay below goes to this stream.
                    this.outgoingStreamWriter = new BinaryWriter(value);

                    this.SwitchMode(lastMode);

                    // The drain runs inside the same lock as the Send methods, so input arriving
                    // during replay waits and cannot overtake queued messages.
                    while (storedMessages.Count > 0)
                    {
                        storedMessages.Dequeue().SendMessage(outboundHandler);
                    }
                }
            }
        }

        /// <summary>
        /// Called from the Stream setter while outboundLock is already held; Monitor locks let the
        /// same thread enter again.
        /// </summary>
        public void SwitchMode(ScreenProtocol mode)
        {
            lock (outboundLock)
            {
                // Stored before the writer check, so a mode chosen while detached takes effect at
                // the next attach; an unsupported mode is stored as well, and the throw below then
                // happens again when the Stream setter replays it.
                this.lastMode = mode;

                if (this.outgoingStreamWriter == null)
                {
                    return;
                }

                // Every call builds a new handler, even for the mode already in use; UMSC shares
                // the Windows handler.
                switch (mode)
                {
                    case ScreenProtocol.Windows:
                        outboundHandler = new OutboundHandlerWindows();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;

                    case ScreenProtocol.UMSC:
                        outboundHandler = new OutboundHandlerWindows();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;
                    case ScreenProtocol.DOS:
                        outboundHandler = new OutboundHandlerDOS();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;
                    default:
                        throw new NotImplementedException(string.Format("Screen protocol {0} not implemented", mode.ToString()));
                }
            }
        }
        /// <summary>
        /// Each button event combines SF_MOVEMENT with its button flag, so the pointer position
        /// travels with the press or release; the wheel amount is 0.
        /// </summary>
        public void OnLButtonDown(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B1_DOWN,
                buttons, point.X, point.Y, 0);
        }

        public void OnLButtonUp(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B1_UP,
                 buttons, point.X, point.Y, 0);
        }

        public void OnMouseMove(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT,
                buttons, point.X, point.Y, 0);
        }

        public void OnRButtonDown(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B2_DOWN,
                 buttons, point.X, point.Y, 0);
        }

        public void OnRButtonUp(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B2_UP,
                 buttons, point.X, point.Y, 0);
        }

        public void OnMButtonDown(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B3_DOWN,
                 buttons, point.X, point.Y, 0);
        }

        public void OnMButtonUp(MouseKeyState buttons, Point point)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B3_UP,
                 buttons, point.X, point.Y, 0);
        }

        /// <summary>
        /// Wheel events carry no movement flag; wheelDelta is passed through as the wheel amount.
        /// </summary>
        public void OnMouseWheel(MouseKeyState buttons, Point point, int wheelDelta)
        {
            SendMouseMessage(
                MouseControl.SF_WHEEL,
                 buttons, point.X, point.Y, wheelDelta);
        }

        public void OnKeyDown(byte virtualKey, uint repetitionCount, ushort scanCode)
        {
            SendKeyboardMessage(virtualKey, repetitionCount, false, scanCode);
        }

        public void OnKeyUp(byte virtualKey, uint repetitionCount, ushort scanCode)
        {
            SendKeyboardMessage(virtualKey, repetitionCount, true, scanCode);
        }

        /// <summary>
        /// Sends at once when a handler exists, otherwise queues a MouseMessage that the Stream
        /// setter later replays through the same handler interface.
        /// </summary>
        private void SendMouseMessage(MouseControl control, MouseKeyState buttons, int x, int y, int wheelDelta)
        {
            lock (outboundLock)
            {
                if (this.outboundHandler != null)
                {
                    this.outboundHandler.SendMouseMessage(control, buttons, x, y, wheelDelta);
                }
                else
                {
                    // The queue settles at 1025 entries: at 1024 nothing is dropped and the
                    // enqueue makes 1025, after which each new message first drops the oldest.
                    if (storedMessages.Count > 1024)
                    {
                        storedMessages.Dequeue();
                    }

                    storedMessages.Enqueue(new MouseMessage(control, buttons, x, y, wheelDelta));
                }
            }
        }

        /// <summary>
        /// Uses the same send-or-queue rule and the same queue as SendMouseMessage, so mouse and
        /// key input replay interleaved in arrival order.
        /// </summary>
        private void SendKeyboardMessage(byte virtualKey, uint repetitionCount, bool keyUp, ushort scanCode)
        {
            lock (outboundLock)
            {
                if (this.outboundHandler != null)
                {
                    this.outboundHandler.SendKeyboardMessage(virtualKey, repetitionCount, keyUp, scanCode);
                }
                else
                {
                    if (storedMessages.Count > 1024)
                    {
                        storedMessages.Dequeue();
                    }

                    storedMessages.Enqueue(new KeyboardMessage(virtualKey, repetitionCount, keyUp, scanCode));
                }
            }
        }
    }
}
