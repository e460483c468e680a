/*
 * Opens and closes a set of head components in step with the power events of the CIU's RRH
 * channels. Open runs only when the container is not connected. It waits, opens each head, and
 * builds the head platform from their drivers. Then, for each head, it copies the platform
 * controller's model and revision into the configuration, applies the configured mode, forces the
 * head Online and copies the driver's ranges onto its external connectors. Any failure is rethrown
 * with the name of the last stage that was reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Keysight.InstrumentServices.Abstractions;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.ObtPhysics.NG.E7760x;
using Keysight.Uxm.Platform.Logging;

namespace Keysight.InstrumentServices.HeadDriver
{
  public class HeadContainer : HeadContainerBase
  {
    public override void Open()
    {
      if (!this.IsConnected)
      {
        Logger.Debug($"Initializing RRH(s) ...");

        // We need to wait few seconds before open the Head Container -who calls this method-
        // to ensure the that the existing RRH detaches properly from driver card and the new RRH attaches correctly
        Thread.Sleep(HEAD_OPEN_DELAY);

        string stage = "Creating RRH Drivers";

        try
        {
          // HeadComponent.Open attaches each driver to its CIU RRH channel before BuildPlatform
          // receives those drivers.
          foreach (var head in this.heads)
          {
            head.Open();
          }

          stage = "Creating Head Platform";

          HeadPlatform.BuildPlatform(this.heads.Select(c => c.Driver).ToList());

          stage = "Initializing Head State";

          foreach (var head in this.heads)
          {
            // The controller index comes from the internal-head connector id minus 200. For
            // example, id 204 gives 4, and in DualCal mode it gives 2.
            int id = (int)head.Driver.HeadConfig.Connectors.Find(c => c.Type == ConnectorType.InternalHead).Id - 200;

            if (head.Driver.HeadConfig.Mode == HeadMode.DualCal)
            {
              // if is dual mode; head id should be 0-2-4-6
              id /= 2;
            }

            IRhController rhController = HeadPlatform.Platform.InstrumentServices.GetRhController(id);

            head.Driver.HeadConfig.Model = rhController.Model;
            head.Driver.HeadConfig.Version = $"HW = {rhController.HwRev}, FW = {rhController.FwVersion}";

            // The connector argument is ignored by HeadComponent. A SetMode failure raises a Fail
            // state event, rethrows, and is caught below.
            head.SetMode(null, head.Driver.HeadConfig.Mode);
            head.ForceState(null, InstrumentState.Online);

            // force head monitoring to start
            head.GetModemRssi(null);

            foreach (var connector in head.Connectors.Where(c => c.External))
            {
              connector.FrequencyRange = head.Driver.FrequencyRange;
              connector.TxPowerRange = head.Driver.TxPowerRange;
              connector.RxPowerRange = head.Driver.RxPowerRange;
            }
          }          
        }
        catch (Exception e)
        {
          Logger.Error($"Head container Open Exception generated: {e}");
          // The new exception carries only the stage and the message. The full exception text goes
          // only to the log line above.
          throw new Exception(stage + " Error: " + e.Message);
        }
      }
    }

    public override void Close()
    {
      if (this.IsConnected)
      {
        base.Close();
      } 
    }

    public override void UpdateFirmware(IEnumerable<Connector> connectors, string filePath)
    {
      List<IHeadDriver> headDrivers = new ();
      foreach (var con in connectors)
      {
        // Each connector must resolve to a HeadComponent, or the cast yields null and reading
        // Driver throws.
        headDrivers.Add((this.FindComponent(con) as HeadComponent).Driver);
      }

      HeadPlatform.UpdateHeadsFirmware(headDrivers, filePath);
    }

    private void Ciu_RrhChannelPowerChanged(object sender, RemoteRadioChannelPowerChanged e)
    {
      if (e.On)
      {
        this.Open();
      }
      else
      {
        this.Close();
      }
    }

    protected static System.Diagnostics.TraceSource Logger = TraceManager.Create("RrhManager");

    private const int HEAD_OPEN_DELAY = 5000;

    private const int HEAD_CLOSE_DELAY = 3000;

    private readonly List<HeadComponent> heads;

    private readonly ICiuComponent ciu;

    public HeadContainer(IEnumerable<IHeadComponent> heads, ICiuComponent ciu)
        : base(heads)
    {          
      this.ciu = ciu ?? throw new ArgumentNullException(nameof(ciu));

      // Construction throws InvalidCastException if any head is not a HeadComponent.
      this.heads = heads.Cast<HeadComponent>().ToList();

      // From here on, RRH channel power events call Open or Close on this container.
      ciu.RrhChannelPowerChanged += this.Ciu_RrhChannelPowerChanged;
    }
  }
}
