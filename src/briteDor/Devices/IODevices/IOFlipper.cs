/*
 * Declares an internal class with no state and a constructor that does nothing.
 */
namespace briteDor.Devices.IODevices
{
   
    internal class IOFlipper
    {   
        public IOFlipper()
        {
             
        }
         
    }
}
