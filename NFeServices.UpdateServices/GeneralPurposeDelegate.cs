/*
 * Parameterless delegate used to start package work through BeginInvoke.
 */
namespace NFeServices.UpdateServices
{
    public delegate void GeneralPurposeDelegate();
}
