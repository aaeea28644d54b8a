/*
 * What a media room offers the servers that report to it: the switch's device events
 * (a CGenericEvent) and the media server's events.
 */
namespace Telvirex.TWS.GenericClass
{
    public interface IGenericMediaDeviceInterface
    {
        void OnDeviceEvent(object gEvent);

        void OnMediaDeviceEvent(CGenericMediaDeviceEvent genericMediaEvt);
    }
}
