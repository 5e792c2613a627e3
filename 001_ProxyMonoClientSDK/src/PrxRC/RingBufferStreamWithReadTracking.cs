/*
 * Extends a ring buffer stream so that after every Read it reports its current Position to at most
 * one registered receiver, letting a listener follow how far reading has progressed.
 */
using System;
using Proxy.Mono.Transport.PrxNetClient;

namespace Proxy.Mono.ClientSDK.PrxRC
{
    public class RingBufferStreamWithReadTracking : RingBufferStream
    {
        private IRingBufferStreamWithReadTrackingReceiver receiver;

        public RingBufferStreamWithReadTracking()
            : base(4096)
        {
            this.receiver = null;
        }

        public override int Read(byte[] buf, int offset, int count)
        {
            int bytesRead = base.Read(buf, offset, count);
            // Notification happens even when zero bytes were read, and it reports the position
            // after the read.
            NotifyBytesRead();
            return bytesRead;
        }

        public void SetReceiver(IRingBufferStreamWithReadTrackingReceiver receiver)
        {
            // Only one receiver is allowed at a time, so ClearReceiver must run before a different
            // receiver is set, or this throws.
            if (this.receiver != null)
            {
                throw new Exception("IRingBufferStreamWithReadTrackingReceiver already defined");
            }
            this.receiver = receiver;
        }

        public void ClearReceiver()
        {
            this.receiver = null;
        }

        private void NotifyBytesRead()
        {
            // Copying the field first means a ClearReceiver between the null check and the call
            // cannot leave the call on a null reference.
            var receiver = this.receiver; // Grab in case we've got an order of operations issue 
            if (receiver != null)
            {
                receiver.BytesRead(this.Position);
            }
        }
    }
}
