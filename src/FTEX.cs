/*
 * A texture type that adds no members to the generic texture.
 */
namespace Bfres.Structs
{
    public class FTEX : Toolbox.Library.STGenericTexture
    {
    }
}
