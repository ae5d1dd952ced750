/*
 * Three-state value; DefaultRule is zero, so an unassigned field holds it.
 */
namespace PelteMex.LiveUpdate.DataAccess
{
    public enum MajorVersion
    {
        DefaultRule,
        True,
        False
    }
}
