/*
 * An RTP stream event of a device; the room only keeps and clears the last one, so it carries
 * nothing yet.
 */
using System;

namespace Telvirex.TWS.GenericClass
{
    [Serializable]
    public class CGenericRTPEvent
    {
    }
}
