/*
 * Drives a remote radio head with connection monitoring turned off, and names it by its CIU
 * address, card and channel. Its control is a DualHeadControl that starts powered on and is bound
 * to the trigger info of the internal-head connector. Spectrum inversion comes from the
 * compensator result with the fixed arguments -30 and 0.
 */
using Keysight.InstrumentServices.Common.Domain;
using Keysight.InstrumentServices.HeadDriver.Control;

namespace Keysight.InstrumentServices.HeadDriver
{
  public class DualStageHead : BaseHeadDriver
  {
    /// <summary>Flag to monitor head state.</summary>
    protected override bool MonitorConnection
    {
      get
      {
        return false;
      }
    }

    /// <summary>Initializes a new instance of the <see cref="DualStageHead" /> class.</summary>
    /// <param name="hw">Head configuration.</param>
    public DualStageHead(Head hw) : base(hw)
    {
      this.HeadName = $"RRH [{this.HeadConfig.CiuAddress}::{this.HeadConfig.CiuChannel.Card}::{this.HeadConfig.CiuChannel.Channel}]";
    }

    protected override  BaseHeadControl CreateControl()
    {
      // The configuration must contain an InternalHead connector, because List.Find returns null
      // when none matches, and reading TriggerInfo then throws.
      return new DualHeadControl(this.Id, this.HeadConfig.Connectors.Find(c=>c.Type==ConnectorType.InternalHead).TriggerInfo) { PowerState = true };
    }

    public override bool IsSpectrumInverted(double frequency, Direction direction)
    {
      return this.GetCompensatorResult(frequency, direction, -30, 0).SpectrumReversal;
    }
  }
}
