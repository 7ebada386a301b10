/*
 * Signature of the event raised after each file goes into a package.
 */
namespace NFeServices.UpdateServices
{
    public delegate void FilePackedExtractedEventHandler(object sender, FilePackedExtractedEventArgs e);
}
