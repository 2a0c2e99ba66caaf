/*
 * Two horizontal alignment choices, left or right, for the device view.
 */
namespace ModelBuilder.DeviceView
{
    public enum AlignmentType { Left, Right };
}
