/*
 * Signature of the event raised after each file leaves a package.
 */
namespace NFeServices.UpdateServices
{
    public delegate void FileUnpackedExtractedEventHandler(object sender, FileUnpackedExtractedEventArgs e);
}
