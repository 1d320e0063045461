namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// An entry of a file history.
	/// </summary>
	public interface IHistory
	{
	}
}
