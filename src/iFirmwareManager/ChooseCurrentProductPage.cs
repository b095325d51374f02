using System;
using Foundation;
using AppKit;
using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	/// <summary>
	/// Lists every product as a radio button and hands the chosen one to the engine when Next is
	/// pressed.
	/// </summary>
	[Register ("ChooseCurrentProductPage")]
	public class ChooseCurrentProductPage : NSViewController
	{
		public PageType pageType = PageType.ChooseCurrentProduct;

		public ChooseCurrentProductPage (nint handle) : base (handle)
		{
			LabelVersion = new NSTextField();
		}
		
		NSButton selectedRadio = null;
		
		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();
			
			Logger.InfoFormat (79325, "Page: {0}", pageType);
			
			if (View != null && View.Window != null && View.Window.Delegate == null)
			{
				View.Window.Delegate = new WindowDelegate ();
			}
		
			BackButton.Enabled = false;
			
			// The page is only built when it is reached through a navigation button. Any other
			// appearance sends the user to the start page. The flag is consumed here, so the next
			// appearance needs a button press again.
			if (!Workflow.UsedButton)
			{
				Workflow.GotoPage (ParentViewController, PageType.StartPage);
				return;
			}
			else
			{
				Workflow.UsedButton = false;
			}
			
			PageTools.RemoveAllDynamicControls (this);

            LabelVersion.StringValue = string.Format ("Version {0}", EngineMac.CurrentVersion(2));
			
            // Radios stack downward from y=350 in steps of 30, so the fourth product sits at 260.
            int latest_y = 350;
			int foundedRadioButtonCount = 0;
            
			foreach (Product product in Engine.products)
            {
				NSButton radio = new NSButton ();
                radio.SetButtonType (NSButtonType.Radio);
        		radio.Title = product.Name + ((string.IsNullOrEmpty (product.Description)) ? "" : " (" + product.Description + ")");
                radio.Frame = new CoreGraphics.CGRect (20, latest_y, 500, 25);
				
				// Restores the earlier selection. If there is none, the first product is
				// preselected.
				if ((Engine.SelectedProduct != null && Engine.SelectedProduct.Id == product.Id) || (Engine.SelectedProduct == null && foundedRadioButtonCount == 0))
				{
					radio.State = NSCellStateValue.On;
				} else
				{
					radio.State = NSCellStateValue.Off;
				}
				
				radio.Activated += OnActivated;
                radio.Identifier = "X_RB_" + foundedRadioButtonCount++;
				// The tag carries the product Id, so Ids must parse as int. An Id of "007" comes
				// back as "7" in NextButtonClick.
				radio.Tag = int.Parse (product.Id);
                View.AddSubview (radio);

				latest_y -= 30;
				
				if (radio.State == NSCellStateValue.On)
				{
					selectedRadio = radio;
				}
            }
		}
		
		private void OnActivated (object sender, EventArgs e)
		{
			NSButton radio = sender as NSButton;
			selectedRadio = radio;
			
			// не делаем чекнутыми другие радиокнопки
			foreach (NSView view in View.Subviews)
			{
				if (view.Identifier != radio.Identifier && view.Identifier.Contains ("X_RB_"))
				{
					(view as NSButton).State = NSCellStateValue.Off;
				}
			}
			
            // Switching product discards the file and license choices made for the previous one.
            Engine.SelectedFilename = null;

            Engine.SelectedHsFilename = null;

            Engine.SelectedHstFilename = null;

            Engine.SelectedFWFileName = null;

            Engine.SelectedLicense = null;
		}

		[Outlet]
		NSButton BackButton { get; set; }

		[Outlet]
		NSTextField LabelVersion { get; set; }

		[Outlet]
		NSButton NextButton { get; set; }

		[Action ("NextButtonClick:")]
		void NextButtonClick (Foundation.NSObject sender)
		{
			Engine.SelectProduct (selectedRadio.Tag.ToString ());
			// Unknown product types and unknown communication methods stop here and never reach
			// later pages.
			if (Engine.SelectedProduct.ProductType == ProductType.Unknown)
			{
				MessageBox.Show ("Unsupported product was chosen. Please update Alvotra Firmware Manager to the latest version.", "Error", NSAlertStyle.Critical);
				return;
			}
			
			if (Engine.SelectedProduct.CommunicationMethodList.Contains(CommunicationMethod.Unknown))
			{
				MessageBox.Show ("Unsupported communication method was found. Please update Alvotra Firmware Manager to the latest version.", "Error", NSAlertStyle.Critical);
				return ;
			}
			
			Workflow.NextPage (ParentViewController, pageType);
		}

		[Action ("PrevButtonClick:")]
		void PrevButtonClick (Foundation.NSObject sender)
		{
			Workflow.PrevPage (ParentViewController, pageType);
		}
		
		void ReleaseDesignerOutlets ()
		{
			if (LabelVersion != null) {
				LabelVersion.Dispose ();
				LabelVersion = null;
			}

			if (BackButton != null) {
				BackButton.Dispose ();
				BackButton = null;
			}

			if (NextButton != null) {
				NextButton.Dispose ();
				NextButton = null;
			}
		}
	}
}
