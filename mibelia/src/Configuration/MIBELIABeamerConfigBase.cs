/*
 * Declares an empty internal class in the configuration namespace, with no members.
 */
using System.Configuration;

namespace mibelia.Configuration
{
    class MIBELIABeamerConfigBase
    {
    }
}
