using System.Collections.Generic;
using System.Windows;

namespace MelnoNia.Bundle.BA.Pages
{
	/// <summary>
	/// Base class for a wizard step. Each page supplies its body content and the footer
	/// buttons rendered in the shell's button bar.
	/// </summary>
	internal abstract class WizardPage
	{
		/// <summary>
		/// The upper bound for Step, which runs from 1 to TotalSteps. Pages must stay within this
		/// range.
		/// </summary>
		public const int TotalSteps = 7;

		protected readonly MainWindow Window;
		protected readonly MelnoNiaBA Ba;

		/// <summary>1-based step number.</summary>
		public abstract int Step { get; }

		/// <summary>Build the page content area.</summary>
		public abstract UIElement BuildBody();

		/// <summary>Footer buttons, left to right (cancel, back, primary...).</summary>
		public abstract IReadOnlyList<UIElement> FooterButtons();

		/// <summary>
		/// Both references are stored as given and shared with every page built from this one.
		/// </summary>
		protected WizardPage(MainWindow window, MelnoNiaBA ba)
		{
			Window = window;
			Ba = ba;
		}

		/// <summary>Show the sidebar layout.</summary>
		public virtual bool UseSidebar { get { return false; } }

		/// <summary>Header title, none by default.</summary>
		public virtual string HeaderTitle { get { return null; } }

		/// <summary>Header subtitle, none by default.</summary>
		public virtual string HeaderSubtitle { get { return null; } }
	}
}
