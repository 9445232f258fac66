// Stands in for Aspose.Pdf's License (a paid library that cannot be had here): the stand-in has
// no evaluation mode, so setting a licence changes nothing and reads no file.
namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
        }
    }
}
