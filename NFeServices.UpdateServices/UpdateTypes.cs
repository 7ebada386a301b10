/*
 * Kinds of update a package descriptor can declare.
 */
namespace NFeServices.UpdateServices
{
	public enum UpdateTypes
	{
		PluginUpdate,
		ConfigParamsUpdate,
		ConfigParamsWithRestartServiceUpdate,
		ComponentUpdate,
		ProductUpdate
	}
}
