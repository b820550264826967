/*
 * Holds a timer and an integer tag as public fields.
 */
namespace SphereBrowser
{
    class TimerStateEffect
    {
       public System.Threading.Timer tmr = null;
       public int tag = 0;
       public TimerStateEffect() {}
    }
}
