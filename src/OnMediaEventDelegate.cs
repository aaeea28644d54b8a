/*
 * How a room tells the script it runs that the call ended, was transferred away or was freed.
 */
namespace Telvirex.TWS.GenericClass
{
    public delegate void OnMediaEventDelegate(CGenericCCo cco);
}
