namespace Welrolor;

public partial class Interface
{
}
