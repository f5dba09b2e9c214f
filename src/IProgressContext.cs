/*
 * An interface with no members; Window1 lists it among its bases.
 */
namespace SelteRio
{
    public interface IProgressContext
    {
    }
}
