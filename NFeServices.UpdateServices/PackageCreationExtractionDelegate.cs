/*
 * Callback that receives the outcome of creating or extracting a package.
 */
namespace NFeServices.UpdateServices
{
    public delegate void PackageCreationExtractionDelegate(object sender, PackageCreationExtractionEventArgs e);
}
