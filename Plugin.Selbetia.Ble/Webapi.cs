/*
 * Declares an empty Webapi class holding only a parameterless constructor.
 */
namespace Plugin.Selbetia.Ble
{
    class Webapi
    {
        public Webapi()
        {

        }

      
    }
}
