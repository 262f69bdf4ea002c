namespace light
{
	// How the mouse acts on an image viewer.
	public enum MouseModeList { MouseTransform, MouseTool };

	// In the order of Form1's Resize menu Tags 0..12.
	public enum ResizeModeList { FitWindow, FitWidth, FitHeight, CropFit, Zoom100, Zoom150, Zoom200, Zoom300, Zoom500, Zoom75, Zoom50, Zoom25, FreeScale };

	// Samples a screen pixel is made of: one, four (2x2), nine (3x3); Form1's Tags 0..2.
	public enum ScalingMethodList { Single, Linear, Quadratic };

	/// <summary>
	/// Row by row from the top, left to right within each row.
	/// </summary>
	public enum PositionList { LeftTop, CenterTop, RightTop, LeftMiddle, CenterMiddle, RightMiddle, LeftBottom, CenterBottom, RightBottom };

	public enum ChangeOrientationMethod { rotate90, rotate180, rotate270, flipvertical, fliphorizontal };

	public enum PickerMouseMode { None, Outside, Select1, Select2, Column, MoveColumn };

	public enum SelectionState { None, Primary, Secondary };
}
