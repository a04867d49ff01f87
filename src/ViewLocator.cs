/*
 * Picks the control for any ViewModelBase by swapping "ViewModel" for "View" in its type name, or
 * shows a not-found text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using SatellaviewPlusX5.ViewModels;
using System;

namespace SatellaviewPlusX5;

public class ViewLocator : IDataTemplate
{
	public Control? Build(object? param)
	{
		if (param == null) return null;

		// Every occurrence is replaced, so SatellaviewPlusX5.ViewModels.MainViewModel becomes
		// SatellaviewPlusX5.Views.MainView.
		var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
		var type = System.Type.GetType(name);
		return type != null
			? (Control)Activator.CreateInstance(type)!
			: new TextBlock { Text = "Not Found: " + name };
	}
	public bool Match(object? data) => data is ViewModelBase;
}
