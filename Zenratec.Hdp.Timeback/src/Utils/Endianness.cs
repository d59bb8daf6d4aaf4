/*
 * Names the byte orders; Little is 0 and Big is 1 implicitly.
 */
namespace Zenratec.Hdp.Timeback.Utils
{
    public enum Endianness
    {
        Little,
        Big,
    }
}
