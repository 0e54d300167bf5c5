/*
 * Declares Scan, an empty BaseClass subtype with a parameterless constructor.
 */
namespace com.galnotia.sw.core.system.io
{
    public class Scan : BaseClass
    {
        public Scan()
        {
        }
    }
}
