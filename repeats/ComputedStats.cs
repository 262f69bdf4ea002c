namespace light
{


/// <summary>
/// Computed statistics about the image
/// </summary>
public class ComputedStats
{
	/// <summary>Center brightness</summary>
	public double centerBright_;
}
}
