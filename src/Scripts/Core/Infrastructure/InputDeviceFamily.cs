/// <summary>
/// Four input families: keyboard and mouse, Xbox, PlayStation, generic gamepad.
/// </summary>
public enum InputDeviceFamily
{
	KeyboardMouse,
	Xbox,
	PlayStation,
	GenericGamepad
}
