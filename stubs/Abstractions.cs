// Stand-in for the instrument-services host abstractions (Keysight.InstrumentServices.Abstractions):
// the component and container contracts the host drives, the CIU component contract, and the
// state, power and hot-swap event types.
using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.InstrumentServices.CiuDriverWrapper;
using Keysight.InstrumentServices.Common;
using Keysight.InstrumentServices.Common.Domain;

namespace Keysight.InstrumentServices.Abstractions
{
    public delegate void InstrumentStateChangedEventHandler(object sender, InstrumentStateChangedEventArgs e);

    public class InstrumentStateChangedEventArgs : EventArgs
    {
        public InstrumentStateChangedEventArgs(InstrumentState state, string message = null)
        {
            State = state;
            Message = message;
        }

        public InstrumentState State { get; }

        public string Message { get; }
    }

    /// <summary>The CIU reports that the RRH channel power went on or off.</summary>
    public class RemoteRadioChannelPowerChanged : EventArgs
    {
        public bool On { get; set; }
    }

    /// <summary>The CIU reports a head swapped on a card and channel.</summary>
    public class RemoteRadioHeadHotSwapEventArgs : EventArgs
    {
        public bool Swapped { get; set; }

        public int Card { get; set; }

        public int Channel { get; set; }
    }

    /// <summary>What the container calls on each of its head components.</summary>
    public interface IHeadComponent
    {
        bool IsConnected { get; }

        IReadOnlyCollection<Connector> Connectors { get; }

        void Close();
    }

    /// <summary>What a head component needs of the CIU.</summary>
    public interface ICiuComponent
    {
        event EventHandler<RemoteRadioChannelPowerChanged> RrhChannelPowerChanged;

        event EventHandler<RemoteRadioHeadHotSwapEventArgs> RrhHotSwapped;

        Ciu Ciu { get; }

        void PowerOnRrh(CiuChannel channel);

        LoConnection GetLoConnection(ChannelCardId card);
    }

    /// <summary>
    /// Keeps the host's head components; connected while any of them is.
    /// </summary>
    public abstract class HeadContainerBase
    {
        private readonly List<IHeadComponent> components;

        protected HeadContainerBase(IEnumerable<IHeadComponent> components)
        {
            this.components = components.ToList();
        }

        public bool IsConnected => components.Any(c => c.IsConnected);

        public abstract void Open();

        public virtual void Close()
        {
            components.ForEach(c => c.Close());
        }

        public abstract void UpdateFirmware(IEnumerable<Connector> connectors, string filePath);

        /// <summary>The component that owns the connector, or null.</summary>
        public IHeadComponent FindComponent(Connector connector)
        {
            return components.FirstOrDefault(c => c.Connectors.Contains(connector));
        }
    }
}
