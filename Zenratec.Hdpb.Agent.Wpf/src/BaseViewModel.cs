/*
 * Base for view models. Its constructor copies the process-wide default cultures set by App onto
 * the constructing thread, except in the designer.
 */
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zenratec.Hdpb.Agent.Wpf.Common;
using Zenratec.Hdpb.Agent.Wpf.Dialogs;

namespace Zenratec.Hdpb.Agent.Wpf
{
	public class BaseViewModel : ObservableObject
	{
		protected BaseViewModel()
		{
			if (WpfUtils.IsInDesignMode())
			{
				return;
			}

			// Needs App.InitializeCultures to have set the defaults first, because these setters
			// reject null.
			Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture;
		}
	}
}
