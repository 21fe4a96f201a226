/*
 * Two-member enum; Server is zero, so default(AssetSource) is Server.
 */
namespace Welrolor.AssetLibrary
{
    public enum AssetSource { Server, Custom }
}
