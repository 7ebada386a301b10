/*
 * A plain list of assembly version entries, kept in package descriptors.
 */
using System.Collections.Generic;

namespace NFeServices.UpdateServices
{
	public class AssemblyVersions : List<AssemblyVersion>
	{
	}
}
