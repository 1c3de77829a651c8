using System.Runtime.CompilerServices;

namespace HeadPoper.Weapons
{
}
