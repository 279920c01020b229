/*
 * Declares an empty public class with no members or behavior.
 */
namespace FenlaVio.RPMConnectorForGP
{
    public class StoredProcedures
    {
    }
}
