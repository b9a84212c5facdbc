/*
 * Lists every character allowed in filter names written to the wheel.
 */
namespace Jalrobex.FilterWheels.IFW
{
    internal static class IFWStrings
    {
        public const string AllowedCharacters = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ=.#/-";
    }
}
