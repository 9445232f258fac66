// Stands in for Aspose.Words' License (a paid library that cannot be had here): the stand-in has
// no evaluation mode, so setting a licence changes nothing and reads no file.
namespace Aspose.Words
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
        }
    }
}
