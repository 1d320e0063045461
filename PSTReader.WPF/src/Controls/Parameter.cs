namespace PSTReader.WPF.Controls
{
	/// <summary>
	/// The command parameter of a toolbar item.
	/// </summary>
	public class Parameter
	{
		public object CommandId { get; set; }
		public object Owner { get; set; }
		public object Param { get; set; }
	}
}
