using System;
using System.Windows;

namespace PSTReader.WPF
{
	/// <summary>
	/// Finds the themes of this library. "default" is the only one.
	/// </summary>
	public static class GetTheme
	{
		public static ResourceDictionary FindTheme(string themeName)
		{
			return new ResourceDictionary
			{
				Source = new Uri($"pack://application:,,,/PSTReader.WPF;component/src/Themes/{themeName}.xaml")
			};
		}
	}
}
