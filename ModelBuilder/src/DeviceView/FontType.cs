/*
 * Three font size choices for the device view: small, medium and large.
 */
namespace ModelBuilder.DeviceView
{
    public enum FontType { Small, Medium, Large };
}
