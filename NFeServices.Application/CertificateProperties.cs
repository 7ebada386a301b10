/*
 * A plain list of CertificateProperty items that adds no members of its own.
 */
using System.Collections.Generic;

namespace NFeServices.Application
{
    public class CertificateProperties : List<CertificateProperty>
    { }
}
