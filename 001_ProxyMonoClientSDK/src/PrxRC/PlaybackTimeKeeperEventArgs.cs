/*
 * Carries PlaybackTimeKeeper notifications: the new state for StateChanged, and the rendered and
 * virtualized positions for PositionChanged.
 */
namespace Proxy.Mono.ClientSDK.PrxRC
{
    using System;

    public class PlaybackTimeKeeperStateChangeEventArgs : EventArgs
    {
        public PlaybackTimeKeeperStateChangeEventArgs(PlaybackTimeKeeperStateEnum state)
        {
            this.State = state;
        }

        public PlaybackTimeKeeperStateEnum State { get; protected set; }
    }

    public class PlaybackTimeKeeperPositionChangedEventArgs : EventArgs
    {
        private TimeSpan lastRenderedPosition;

        public PlaybackTimeKeeperPositionChangedEventArgs(TimeSpan lastRenderedPosition, TimeSpan virtualizedPosition)
        {
            this.LastRenderedPosition = lastRenderedPosition;
            this.VirtualizedPosition = virtualizedPosition;
        }

        /// <summary>
        /// Setter only, so subscribers can read VirtualizedPosition but not the rendered position
        /// stored here.
        /// </summary>
        protected TimeSpan LastRenderedPosition
        {
            set
            {
                this.lastRenderedPosition = value;
            }
        }

        public TimeSpan VirtualizedPosition { get; protected set; }
    }
}
