/*
 * Two enums name head configuration elements and head attenuators; members get implicit int values
 * from 0, in declaration order.
 */
using Keysight.UXM.Platform.CIU;

namespace Keysight.InstrumentServices.HeadDriver.Control
{
    public enum HeadConfigElement
    {
        DPLX_TR,
        MMW_TR,
        MMW_TRIG_TR,
        ATT_10_EN,
        RX_MIX_EN,
        SW_TX1,
        SW_TX2,
        SW_RX1,
        SW_GAAS_RX1
    }

    public enum HeadAttenuator
    {
        ATTEN_TX1,
        ATTEN_TX2,
        ATTEN_RX1,
        ATTEN_TX_MMW,
        ATTEN_RX_MMW,
        /// <summary>
        /// ATTEN_LO is 5, so inserting a member earlier shifts its value.
        /// </summary>
        ATTEN_LO
    }
}
