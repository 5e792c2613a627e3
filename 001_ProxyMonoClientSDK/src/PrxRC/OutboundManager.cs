namespace Proxy.Mono.ClientSDK.PrxRC
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Proxy.Mono.Gui.ProxyGui;

    /// <summary>
    /// Forwards mouse and keyboard input to the remote host through a handler chosen by screen
    /// protocol, queueing input while no handler exists. All state is guarded by outboundLock.
    /// </summary>
    public class OutboundManager
    {
        BinaryWriter outgoingStreamWriter;
        IOutboundHandler outboundHandler;
        object outboundLock = new object();
        Queue<IMessageStorage> storedMessages = new Queue<IMessageStorage>();
        ScreenProtocol lastMode;

        public OutboundManager()
        {
            this.outgoingStreamWriter = null;
            // DOS is the protocol used when a stream is attached before any SwitchMode call.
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

                    this.outgoingStreamWriter = new BinaryWriter(value);

                    // The handler must be rebuilt on the new writer before the queue is drained,
                    // or queued messages would go to the previous stream.
                    this.SwitchMode(lastMode);

                    // Queued input is replayed in arrival order while the lock is held, so new
                    // input cannot overtake it.
                    while (storedMessages.Count > 0)
                    {
                        storedMessages.Dequeue().SendMessage(outboundHandler);
                    }
                }
            }
        }

        public void SwitchMode(ScreenProtocol e)
        {
            lock (outboundLock)
            {
                // The mode is recorded even without a stream so that attaching a stream later
                // applies it.
                this.lastMode = e;

                if (this.outgoingStreamWriter == null)
                {
                    return;
                }

                switch (e)
                {
                    case ScreenProtocol.Windows:
                        outboundHandler = new OutboundHandlerWindows();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;

                    // UMSC shares the Windows handler.
                    case ScreenProtocol.UMSC:
                        outboundHandler = new OutboundHandlerWindows();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;
                    case ScreenProtocol.DOS:
                        outboundHandler = new OutboundHandlerDOS();
                        outboundHandler.Init(outgoingStreamWriter);

                        break;
                    default:
                        // An unknown protocol throws after lastMode was already stored, so a later
                        // stream assignment throws again.
                        throw new NotImplementedException(string.Format("Screen protocol {0} not implemented", e.ToString()));
                }
            }
        }
        /// <summary>
        /// Every button event also carries movement so the remote pointer is placed at the event
        /// position first.
        /// </summary>
        public void OnLButtonDown(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B1_DOWN,
                e, s.X, s.Y, 0);
        }

        public void OnLButtonUp(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B1_UP,
                 e, s.X, s.Y, 0);
        }

        public void OnMouseMove(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT,
                e, s.X, s.Y, 0);
        }

        public void OnRButtonDown(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B2_DOWN,
                 e, s.X, s.Y, 0);
        }

        public void OnRButtonUp(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B2_UP,
                 e, s.X, s.Y, 0);
        }

        public void OnMButtonDown(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B3_DOWN,
                 e, s.X, s.Y, 0);
        }

        public void OnMButtonUp(MouseKeyState e, Point s)
        {
            SendMouseMessage(
                MouseControl.SF_MOVEMENT | MouseControl.SF_B3_UP,
                 e, s.X, s.Y, 0);
        }

        /// <summary>
        /// Wheel events carry no movement flag; t is passed through as the wheel amount.
        /// </summary>
        public void OnMouseWheel(MouseKeyState e, Point s, int t)
        {
            SendMouseMessage(
                MouseControl.SF_WHEEL,
                 e, s.X, s.Y, t);
        }

        public void OnKeyDown(byte e, uint s, ushort t)
        {
            SendKeyboardMessage(e, s, false, t);
        }

        public void OnKeyUp(byte e, uint s, ushort t)
        {
            SendKeyboardMessage(e, s, true, t);
        }

        private void SendMouseMessage(MouseControl e, MouseKeyState s, int t, int x, int y)
        {
            lock (outboundLock)
            {
                if (this.outboundHandler != null)
                {
                    this.outboundHandler.SendMouseMessage(e, s, t, x, y);
                }
                else
                {
                    // The queue is capped by dropping the oldest entry; since the check is
                    // greater-than, it can hold 1025 items.
                    if (storedMessages.Count > 1024)
                    {
                        storedMessages.Dequeue();
                    }

                    storedMessages.Enqueue(new MouseMessage(e, s, t, x, y));
                }
            }
        }

        private void SendKeyboardMessage(byte e, uint s, bool t, ushort x)
        {
            lock (outboundLock)
            {
                if (this.outboundHandler != null)
                {
                    this.outboundHandler.SendKeyboardMessage(e, s, t, x);
                }
                else
                {
                    if (storedMessages.Count > 1024)
                    {
                        storedMessages.Dequeue();
                    }

                    storedMessages.Enqueue(new KeyboardMessage(e, s, t, x));
                }
            }
        }
    }
}
