/*
 * Lets the user choose where the firmware for the selected product comes from: the latest
 * download, an earlier version from a list, or a local .zip/.enc file. ViewDidAppear builds the
 * radios, combo box, file button, four info boxes and a release-notes button in code each time the
 * page appears, then calls OnActivated with the radio that matches Engine.FirmwareVersion to set
 * which controls are visible. Button_Click checks the chosen file against the product type and
 * fills the Engine file-name fields, and ShowFwInfo decodes those files' headers into the info
 * boxes. NextPageClick writes the choice back to Engine and moves the Workflow on. The page and
 * later steps share state through Engine's static selections, together with the selectedRadio and
 * fileName fields.
 */
using System;
using AppKit;
using CoreGraphics;
using ObjCRuntime;

using Foundation;
using System.IO;

using Alvotra.FirmwareManager;

namespace iFirmwareManager
{
	/// <summary>
	/// Registers the controller with the Objective-C runtime under this name so a nib or storyboard
	/// can create it by class name.
	/// </summary>
	[Register("ChooseFirmwareVersionPage")]
	public class ChooseFirmwareVersionPage : NSViewController
	{
		
		/// <summary>
		/// The radio currently chosen. ViewDidAppear sets it from Engine.FirmwareVersion and
		/// OnActivated updates it; NextPageClick reads its Tag (0 latest, 1 previous, 2 from file).
		/// </summary>
		NSButton selectedRadio;
		/// <summary>
		/// Lists earlier versions. It is visible only while the radio with Tag 1 is chosen.
		/// </summary>
		NSComboBox comboBox;

		/// <summary>
		/// Opens the file panel. OnActivated shows it only for the radio with Tag 2.
		/// </summary>
		NSButton button;

		/// <summary>
		/// Path of the file picked in Button_Click, set only at the end of a pick that passed
		/// validation. It is reset to null when the page appears, when "From file" is chosen and at
		/// the start of each pick, and NextPageClick will not continue while it is empty.
		/// </summary>
		string fileName;

		/// <summary>
		/// Labels for the first box: the control unit firmware for CCR, or the single firmware for
		/// FD and FD3.
		/// </summary>
		NSTextField labelFilename;
		NSTextField labelVersion;

		NSTextField labelBuild;
		NSTextField labelReleased;
		NSTextField labelSize;

		NSBox groupBox;

		/// <summary>
		/// Labels for the second box, used for the CCR handset OLED firmware.
		/// </summary>
		NSTextField labelFilename2;
		NSTextField labelVersion2;

		NSTextField labelBuild2;
		NSTextField labelReleased2;
		NSTextField labelSize2;

		NSBox groupBox2;

		/// <summary>
		/// Labels for the third box, used for the CCR handset TFT firmware.
		/// </summary>
		NSTextField labelFilename3;
		NSTextField labelVersion3;

		NSTextField labelBuild3;
		NSTextField labelReleased3;
		NSTextField labelSize3;

		NSBox groupBox3;

		// CU 1.5
		NSTextField labelFilename4;
		NSTextField labelVersion4;

		NSTextField labelBuild4;
		NSTextField labelReleased4;
		NSTextField labelSize4;

		/// <summary>
		/// Its x position is set in ShowFwInfo depending on whether the first box is shown.
		/// </summary>
		NSBox groupBox4;

		/// <summary>
		/// ShowFwInfo shows it only when Engine.ExistsReleaseNotes returns true.
		/// </summary>
		NSButton releaseNotesButton;


		/// <summary>
		/// Identifies this page to the Workflow navigation calls and in the log line.
		/// </summary>
		public PageType pageType = PageType.ChooseFirmwareVersion;

		#region Constructors

		// Called when created from unmanaged code
		public ChooseFirmwareVersionPage (IntPtr handle) : base (handle)
		{
			// Gives both outlet properties text fields right after construction, so they are not
			// null before the nib connects them.
			LabelVersion = new NSTextField ();
			LabelPageHeader = new NSTextField ();
		}
		#endregion

		/// <summary>
		/// Rebuilds all dynamic controls on every appearance, so the page reflects the current
		/// product and Engine state.
		/// </summary>
		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			Logger.InfoFormat ("Page: {0}", pageType);


			// Installs a WindowDelegate only when the window has none, so an existing delegate is
			// never replaced.
			if (View != null) {
				if (View.Window != null) {
					if (View.Window.Delegate == null) {
						View.Window.Delegate = new WindowDelegate ();
					}
				}
			}


			// The page is built only when it was reached by a navigation button; otherwise it
			// redirects to the start page. Clearing the flag means a later appearance without a
			// button press redirects as well.
			if (!Workflow.UsedButton) {
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}

			Workflow.UsedButton = false;

			// Runs before any control is added below, so it cannot remove the controls created for
			// this appearance.
			PageTools.RemoveAllDynamicControls (this);

			LabelVersion.StringValue = String.Format ("Version {0}", EngineMac.CurrentVersion (2));

			// Without a selected product there is nothing to list, so the page returns to the
			// start page.
			if (Engine.SelectedProduct == null) {
				Workflow.GotoPage(ParentViewController, PageType.StartPage);
				return;
			}

			if (Engine.SelectedProduct.ProductType == Alvotra.FirmwareManager.ProductType.CCR) {
				LabelPageHeader.StringValue = "Choose version of CCR Liberty firmware";
			} else {
				LabelPageHeader.StringValue = "Choose version of firmware";
			}

			// Used only for the first radio's title.
			Firmware firmware = Engine.SelectedProduct.LatestFirmware (ApplicationSettings.Current.FwMangerMode);

			// Drops file selections left over from an earlier visit, so ShowFwInfo and later pages
			// start with nothing selected.
			Engine.SelectedFilename = null;
			Engine.SelectedHsFilename = null;
			Engine.SelectedHstFilename = null;
			Engine.SelectedFWFileName = null;

			fileName = null;

			// AppKit views are not flipped by default, so y counts up from the bottom and each
			// subtraction moves the next row down. Trace: latest at 350, Previous and the combo at
			// 320, From file at 290, File button at 260.
			int radioY = 350;


			NSButton rb1 = new NSButton();
			rb1.SetButtonType (NSButtonType.Radio);
			rb1.Tag = 0;
			// The date is shown as day.month.year, and ", TEST" is appended only for test-mode
			// firmware.
			rb1.Title = String.Format ("The latest (internet download, version {0}, {1}{2})", firmware.Version, firmware.Released.ToString ("dd.MM.yyyy"), firmware.Mode == FirmwareMode.Test ? ", TEST" : "");
			rb1.Frame = new CGRect (20, radioY, 500, 25);
			rb1.Activated += OnActivated;
			// The state mirrors Engine.FirmwareVersion so a return visit restores the earlier
			// choice. The radio can be clicked only while Engine.IsInternet is true.
			rb1.State = (Engine.FirmwareVersion == Engine.FwVersion.Latest) ? NSCellStateValue.On : NSCellStateValue.Off;
			rb1.Enabled = Engine.IsInternet;
			// OnActivated finds the sibling radios by the "X_RB_" prefix and switches them off, so
			// every radio needs an identifier with that prefix.
			rb1.Identifier = "X_RB_Latest";

			View.AddSubview (rb1);

			radioY -= 30;

			// Remembers the radio that starts On, so the OnActivated call at the end configures
			// the controls for it.
			if (rb1.State == NSCellStateValue.On)
				selectedRadio = rb1;



			// Stored so the combo box lines up with the Previous radio's row.
			int comboBoxY = radioY;
			rb1 = new NSButton();
			rb1.SetButtonType (NSButtonType.Radio);
			rb1.Tag = 1;
			rb1.Title = "Previous";
			rb1.Frame = new CGRect (20, radioY, 500, 25);
			rb1.Activated += OnActivated;
			rb1.State = (Engine.FirmwareVersion == Engine.FwVersion.Previous) ? NSCellStateValue.On : NSCellStateValue.Off;
			rb1.Enabled = true;
			rb1.Identifier = "X_RB_Previous";

			View.AddSubview (rb1);

			radioY -= 30;

			if (rb1.State == NSCellStateValue.On)
				selectedRadio = rb1;

			rb1 = new NSButton();
			rb1.SetButtonType (NSButtonType.Radio);
			rb1.Tag = 2;
			rb1.Title = "From file";
			rb1.Frame = new CGRect (20, radioY, 500, 25);
			rb1.Activated += OnActivated;
			rb1.State = (Engine.FirmwareVersion == Engine.FwVersion.FromFile) ? NSCellStateValue.On : NSCellStateValue.Off;
			rb1.Enabled = true;
			rb1.Identifier = "X_RB_FromFile";

			View.AddSubview (rb1);

			radioY -= 30;

			if (rb1.State == NSCellStateValue.On)
				selectedRadio = rb1;

			comboBox = new NSComboBox ();
			comboBox.Frame = new CGRect (160, comboBoxY, 170, 25);
			// A version is listed when the internet is available or a local copy exists. Test
			// firmware is listed only when FwMangerMode is "test". For example, when offline, a
			// release with no local copy is skipped.
			foreach (Firmware fw in Engine.SelectedProduct.Firmware) {
				if ((Engine.IsInternet || Engine.IsFirmwareOnLocal(fw)) &&
				    ((fw.Mode == FirmwareMode.Test && ApplicationSettings.Current.FwMangerMode == "test") || fw.Mode != FirmwareMode.Test)) {
						// Each entry starts with the version followed by a space. NextPageClick
						// cuts the text at the first space to get the version back, so this format
						// and the version text must stay in step.
						string ver = String.Format ("{0} ({1})", fw.Version, fw.Released.ToString ("dd.MM.yyyy"));
						if(fw.Mode == FirmwareMode.Test) {
							ver += " TEST";
						}
						comboBox.Add (NSObject.FromObject (ver));
				}
			}
			
			// Restores the earlier index only when the list has entries, falling back to 0 when
			// the stored index fails the length check.
			if (comboBox.Values.Length > 0)
				comboBox.SelectItem (Engine.SelectedFirmwareIndex <= Engine.SelectedProduct.Firmware.Length ? Engine.SelectedFirmwareIndex : 0);
			// Visible only when Previous is the stored choice; OnActivated applies the same rule
			// later.
			comboBox.Hidden = Engine.FirmwareVersion != Alvotra.FirmwareManager.Engine.FwVersion.Previous;
			comboBox.Identifier = "X_CB_1";

			comboBox.Selectable = false;

			View.AddSubview (comboBox);


			// Starts hidden; OnActivated shows it when "From file" is chosen.
			button = new NSButton ();
			button.Title = "File";
			button.Frame = new CGRect (30, radioY, 70, 25);
			button.BezelStyle = NSBezelStyle.RoundRect;
			button.Activated += Button_Click;
			button.Hidden = true;
			button.Identifier = "X_BTN_1";

			View.AddSubview (button);


			// View FW Info

			radioY -= 30;

			int x, y;

			int y_offset = 20;

			// The four boxes form a 2x2 grid, each 180x130: first box at (180,220), fourth at
			// (380,220), second at (180,80), third at (380,80). All stay hidden until ShowFwInfo
			// fills them.
			groupBox = new NSBox ();
			groupBox.Title = "";
			groupBox.Frame = new CoreGraphics.CGRect (180, 220, 180, 130);
			groupBox.Hidden = true;
			groupBox.Identifier = "X_GRP_1";

			View.AddSubview (groupBox);

			// Labels are placed top-down inside the box at y 80, 60, 40, 20 and 0. The version
			// label is 170 wide, while the others are 150.
			x = 10;
			y = 80;
			labelFilename = new NSTextField ();
			labelFilename.Frame = new CGRect (x, y, 150, 20);
			labelFilename.Identifier = "X_LABEL_1";
			// Control background, no border and no selection make the field look like a static
			// label inside the box.
			labelFilename.BackgroundColor = NSColor.Control;
			labelFilename.Bordered = false;
			labelFilename.Selectable = false;
			labelFilename.Hidden = true;
			groupBox.AddSubview (labelFilename);

			y -= y_offset;

			labelVersion = new NSTextField ();
			labelVersion.Frame = new CGRect (x, y, 170, 20);
			labelVersion.Identifier = "X_LABEL_2";
			labelVersion.BackgroundColor = NSColor.Control;
			labelVersion.Bordered = false;
			labelVersion.Selectable = false;
			labelVersion.Hidden = true;
			groupBox.AddSubview (labelVersion);

			y -= y_offset;

			labelBuild = new NSTextField ();
			labelBuild.Frame = new CGRect (x, y, 150, 20);
			labelBuild.Identifier = "X_LABEL_4";
			labelBuild.BackgroundColor = NSColor.Control;
			labelBuild.Bordered = false;
			labelBuild.Selectable = false;
			labelBuild.Hidden = true;
			groupBox.AddSubview (labelBuild);

			y -= y_offset;

			labelReleased = new NSTextField ();
			labelReleased.Frame = new CGRect (x, y, 150, 20);
			labelReleased.Identifier = "X_LABEL_5";
			labelReleased.BackgroundColor = NSColor.Control;
			labelReleased.Bordered = false;
			labelReleased.Selectable = false;
			labelReleased.Hidden = true;
			groupBox.AddSubview (labelReleased);

			y -= y_offset;

			labelSize = new NSTextField ();
			labelSize.Frame = new CGRect (x, y, 150, 20);
			labelSize.Identifier = "X_LABEL_6";
			labelSize.BackgroundColor = NSColor.Control;
			labelSize.Bordered = false;
			labelSize.Selectable = false;
			labelSize.Hidden = true;
			groupBox.AddSubview (labelSize);

			y -= y_offset;

			// FW box 2

			groupBox2 = new NSBox ();
			groupBox2.Title = "";
			groupBox2.Frame = new CoreGraphics.CGRect (180, 80, 180, 130);
			groupBox2.Hidden = true;
			groupBox2.Identifier = "X_GRP_2";

			View.AddSubview (groupBox2);

			x = 10;
			y = 80;
			labelFilename2 = new NSTextField ();
			labelFilename2.Frame = new CGRect (x, y, 150, 20);
			labelFilename2.Identifier = "X_LABEL_10";
			labelFilename2.BackgroundColor = NSColor.Control;
			labelFilename2.Bordered = false;
			labelFilename2.Selectable = false;
			labelFilename2.Hidden = true;
			groupBox2.AddSubview (labelFilename2);

			y -= y_offset;

			labelVersion2 = new NSTextField ();
			labelVersion2.Frame = new CGRect (x, y, 170, 20);
			labelVersion2.Identifier = "X_LABEL_20";
			labelVersion2.BackgroundColor = NSColor.Control;
			labelVersion2.Bordered = false;
			labelVersion2.Selectable = false;
			labelVersion2.Hidden = true;
			groupBox2.AddSubview (labelVersion2);

			y -= y_offset;

			labelBuild2 = new NSTextField ();
			labelBuild2.Frame = new CGRect (x, y, 150, 20);
			labelBuild2.Identifier = "X_LABEL_40";
			labelBuild2.BackgroundColor = NSColor.Control;
			labelBuild2.Bordered = false;
			labelBuild2.Selectable = false;
			labelBuild2.Hidden = true;
			groupBox2.AddSubview (labelBuild2);

			y -= y_offset;

			labelReleased2 = new NSTextField ();
			labelReleased2.Frame = new CGRect (x, y, 150, 20);
			labelReleased2.Identifier = "X_LABEL_50";
			labelReleased2.BackgroundColor = NSColor.Control;
			labelReleased2.Bordered = false;
			labelReleased2.Selectable = false;
			labelReleased2.Hidden = true;
			groupBox2.AddSubview (labelReleased2);

			y -= y_offset;

			labelSize2 = new NSTextField ();
			labelSize2.Frame = new CGRect (x, y, 150, 20);
			labelSize2.Identifier = "X_LABEL_60";
			labelSize2.BackgroundColor = NSColor.Control;
			labelSize2.Bordered = false;
			labelSize2.Selectable = false;
			labelSize2.Hidden = true;
			groupBox2.AddSubview (labelSize2);

			y -= y_offset;

			// FW box 3

			groupBox3 = new NSBox ();
			groupBox3.Title = "";
			groupBox3.Frame = new CoreGraphics.CGRect (380, 80, 180, 130);
			groupBox3.Hidden = true;
			groupBox3.Identifier = "X_GRP_3";

			View.AddSubview (groupBox3);

			x = 10;
			y = 80;
			labelFilename3 = new NSTextField ();
			labelFilename3.Frame = new CGRect (x, y, 150, 20);
			labelFilename3.Identifier = "X_LABEL_100";
			labelFilename3.BackgroundColor = NSColor.Control;
			labelFilename3.Bordered = false;
			labelFilename3.Selectable = false;
			labelFilename3.Hidden = true;
			groupBox3.AddSubview (labelFilename3);

			y -= y_offset;

			labelVersion3 = new NSTextField ();
			labelVersion3.Frame = new CGRect (x, y, 170, 20);
			labelVersion3.Identifier = "X_LABEL_200";
			labelVersion3.BackgroundColor = NSColor.Control;
			labelVersion3.Bordered = false;
			labelVersion3.Selectable = false;
			labelVersion3.Hidden = true;
			groupBox3.AddSubview (labelVersion3);

			y -= y_offset;

			labelBuild3 = new NSTextField ();
			labelBuild3.Frame = new CGRect (x, y, 150, 20);
			labelBuild3.Identifier = "X_LABEL_400";
			labelBuild3.BackgroundColor = NSColor.Control;
			labelBuild3.Bordered = false;
			labelBuild3.Selectable = false;
			labelBuild3.Hidden = true;
			groupBox3.AddSubview (labelBuild3);

			y -= y_offset;

			labelReleased3 = new NSTextField ();
			labelReleased3.Frame = new CGRect (x, y, 150, 20);
			labelReleased3.Identifier = "X_LABEL_500";
			labelReleased3.BackgroundColor = NSColor.Control;
			labelReleased3.Bordered = false;
			labelReleased3.Selectable = false;
			labelReleased3.Hidden = true;
			groupBox3.AddSubview (labelReleased3);

			y -= y_offset;

			labelSize3 = new NSTextField ();
			labelSize3.Frame = new CGRect (x, y, 150, 20);
			labelSize3.Identifier = "X_LABEL_600";
			labelSize3.BackgroundColor = NSColor.Control;
			labelSize3.Bordered = false;
			labelSize3.Selectable = false;
			labelSize3.Hidden = true;
			groupBox3.AddSubview (labelSize3);

			y -= y_offset;

			// CU 15 - group box 4

			groupBox4 = new NSBox ();
			groupBox4.Title = "";
			groupBox4.Frame = new CoreGraphics.CGRect (380, 220, 180, 130);
			groupBox4.Hidden = true;
			groupBox4.Identifier = "X_GRP_4";

			View.AddSubview (groupBox4);

			x = 10;
			y = 80;
			labelFilename4 = new NSTextField ();
			labelFilename4.Frame = new CGRect (x, y, 150, 20);
			labelFilename4.Identifier = "X_LABEL_1100";
			labelFilename4.BackgroundColor = NSColor.Control;
			labelFilename4.Bordered = false;
			labelFilename4.Selectable = false;
			labelFilename4.Hidden = true;
			groupBox4.AddSubview (labelFilename4);

			y -= y_offset;

			labelVersion4 = new NSTextField ();
			labelVersion4.Frame = new CGRect (x, y, 170, 20);
			labelVersion4.Identifier = "X_LABEL_1200";
			labelVersion4.BackgroundColor = NSColor.Control;
			labelVersion4.Bordered = false;
			labelVersion4.Selectable = false;
			labelVersion4.Hidden = true;
			groupBox4.AddSubview (labelVersion4);

			y -= y_offset;

			labelBuild4 = new NSTextField ();
			labelBuild4.Frame = new CGRect (x, y, 150, 20);
			labelBuild4.Identifier = "X_LABEL_1400";
			labelBuild4.BackgroundColor = NSColor.Control;
			labelBuild4.Bordered = false;
			labelBuild4.Selectable = false;
			labelBuild4.Hidden = true;
			groupBox4.AddSubview (labelBuild4);

			y -= y_offset;

			labelReleased4 = new NSTextField ();
			labelReleased4.Frame = new CGRect (x, y, 150, 20);
			labelReleased4.Identifier = "X_LABEL_1500";
			labelReleased4.BackgroundColor = NSColor.Control;
			labelReleased4.Bordered = false;
			labelReleased4.Selectable = false;
			labelReleased4.Hidden = true;
			groupBox4.AddSubview (labelReleased4);

			y -= y_offset;

			labelSize4 = new NSTextField ();
			labelSize4.Frame = new CGRect (x, y, 150, 20);
			labelSize4.Identifier = "X_LABEL_1600";
			labelSize4.BackgroundColor = NSColor.Control;
			labelSize4.Bordered = false;
			labelSize4.Selectable = false;
			labelSize4.Hidden = true;
			groupBox4.AddSubview (labelSize4);

			y -= y_offset;

			// Placed left of the info boxes, and hidden until ShowFwInfo finds release notes.
			releaseNotesButton = new NSButton ();
			releaseNotesButton.Title = "Release notes";
			releaseNotesButton.Frame = new CGRect (30, 80, 95, 25);
			releaseNotesButton.BezelStyle = NSBezelStyle.RoundRect;
			releaseNotesButton.Activated += ReleaseNotesButton_Click;
			releaseNotesButton.Hidden = true;
			releaseNotesButton.Identifier = "X_BTN_2";

			View.AddSubview (releaseNotesButton);


			// Applies the visibility rules for the restored choice. When that choice is "From
			// file", this also clears the file selections, so a file picked on an earlier visit
			// must be picked again.
			OnActivated (selectedRadio, new EventArgs ());
		}

		/// <summary>
		/// Handles every radio click and the first call from ViewDidAppear. It mimics a radio group
		/// by turning off every other "X_RB_" view, then sets visibility by Tag. Tag 1 shows only
		/// the combo box, Tag 2 shows the File button and resets the file selection, and any other
		/// tag hides all optional controls.
		/// </summary>
		void OnActivated (object sender, EventArgs e) {
			NSButton rb = sender as NSButton;
			this.selectedRadio = rb;

			foreach(NSView view in this.View.Subviews) {
				// The cast to NSButton depends on only the radios using the "X_RB_" prefix.
				if (view.Identifier != rb.Identifier && view.Identifier.Contains("X_RB_")) {
					(view as NSButton).State = NSCellStateValue.Off;
				}
			}
			if (rb.Tag == 1) {
				comboBox.Hidden = false;
				button.Hidden = true;

				releaseNotesButton.Hidden = true;

				groupBox.Hidden = true;

				groupBox2.Hidden = true;

				groupBox3.Hidden = true;

				groupBox4.Hidden = true;


				labelFilename.Hidden = true;

				labelFilename2.Hidden = true;

				labelFilename3.Hidden = true;

				labelVersion.Hidden = true;

				labelVersion2.Hidden = true;

				labelVersion3.Hidden = true;

				labelBuild.Hidden = true;

				labelBuild2.Hidden = true;

				labelBuild3.Hidden = true;

				labelReleased.Hidden = true;

				labelReleased2.Hidden = true;

				labelReleased3.Hidden = true;

				labelSize.Hidden = true;

				labelSize2.Hidden = true;

				labelSize3.Hidden = true;


			} else if (rb.Tag == 2) {
				// Switching to "From file" throws away any earlier pick, including the CU 1.5
				// name, so Next stays blocked until a new file is chosen.
				comboBox.Hidden = true;
				button.Hidden = false;

				Engine.SelectedFilename = null;
				Engine.SelectedCu15Filename = null;
				Engine.SelectedHsFilename = null;
				Engine.SelectedHstFilename = null;
				Engine.SelectedFWFileName = null;

				fileName = null;

				// With every control-unit name now null, ShowFwInfo hides all boxes and the
				// release-notes button and returns early.
				ShowFwInfo();


			} else {
				comboBox.Hidden = true;
				button.Hidden = true;

				releaseNotesButton.Hidden = true;

				groupBox.Hidden = true;

				groupBox2.Hidden = true;

				groupBox3.Hidden = true;

				groupBox4.Hidden = true;

				labelFilename.Hidden = true;

				labelFilename2.Hidden = true;

				labelFilename3.Hidden = true;

				labelVersion.Hidden = true;

				labelVersion2.Hidden = true;

				labelVersion3.Hidden = true;

				labelBuild.Hidden = true;

				labelBuild2.Hidden = true;

				labelBuild3.Hidden = true;

				labelReleased.Hidden = true;

				labelReleased2.Hidden = true;

				labelReleased3.Hidden = true;

				labelSize.Hidden = true;

				labelSize2.Hidden = true;

				labelSize3.Hidden = true;

			}
		}

		/// <summary>
		/// Opens a file panel in the "Firmware" folder under Engine.FirmwarePath, limited to zip
		/// and enc files. Clearing fileName first means every failure path below leaves it null,
		/// which keeps NextPageClick from continuing.
		/// </summary>
		void Button_Click (object sender, EventArgs e) {
			fileName = null;

			NSOpenPanel panel = new NSOpenPanel ();
			panel.Directory = Path.Combine (Engine.FirmwarePath, "Firmware");
			panel.AllowedFileTypes = new string[]{ "zip", "enc" };
			// A return value of 1 is the panel's OK response; cancelling leaves everything
			// cleared.
			if (panel.RunModal () == 1) {
				if (!String.IsNullOrEmpty (panel.Filename)) {

					// Clears names from a previous pick so they cannot be shown with the new file.
					Engine.SelectedFilename = null;
					Engine.SelectedHsFilename = null;
					Engine.SelectedHstFilename = null;


					if (panel.Filename.ToLower().EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) {
						// On Error, the boxes are refreshed and an error is shown. On BadPassword,
						// only a message is shown. Any other state falls through to ShowFwInfo and
						// records the file.
						ZipTools.UnzipState state = ZipTools.UnZipFile (panel.Filename);
						if (state == ZipTools.UnzipState.Error) {
							
							ShowFwInfo();

							FileInfo fileInfo = new FileInfo (panel.Filename);
							MessageBox.Show (String.Format ("Could not find {0} or the file is corrupted or the file is intended for another device", fileInfo.Name), "Error", NSAlertStyle.Critical);
							return;
						} else if (state == ZipTools.UnzipState.BadPassword) {
							MessageBox.Show ("Bad password", "Error", NSAlertStyle.Critical);
							return;
						}


					} else if (panel.Filename.ToLower().EndsWith(".enc", StringComparison.OrdinalIgnoreCase)) {
						FileInfo fileInfo = new FileInfo (panel.Filename);

						// For CCR, FindCoherentFirmwareFiles fills the Engine names from the
						// chosen file. At least one handset name (HS or HST) and at least one
						// control-unit name (CU or CU 1.5) must then be set; otherwise the pick is
						// rejected and fileName stays null.
						if (Engine.SelectedProduct.ProductType == ProductType.CCR) {
							Engine.FindCoherentFirmwareFiles (panel.Filename);

							if (string.IsNullOrEmpty (Engine.SelectedHsFilename) && string.IsNullOrEmpty (Engine.SelectedHstFilename)) {
								Engine.SelectedFilename = null;

								ShowFwInfo();

								MessageBox.Show (String.Format ("Both firmwares are necessary, CU and HS."), "Error", NSAlertStyle.Critical);
								return;
							} else if (string.IsNullOrEmpty (Engine.SelectedFilename) && string.IsNullOrEmpty (Engine.SelectedCu15Filename)) {
								ShowFwInfo();

								MessageBox.Show (String.Format ("CU firmware is necessary."), "Error", NSAlertStyle.Critical);
								return;
							}

						} else if (Engine.SelectedProduct.ProductType == ProductType.FD) {
							// For FD, the name must start with "FD.BIN", ignoring case. A file
							// named "FD3.BIN..." does not match that prefix, so it is rejected
							// here.
							if (!fileInfo.Name.ToUpper ().StartsWith ("FD.BIN", StringComparison.OrdinalIgnoreCase)) {
								MessageBox.Show (String.Format ("The file {0} is intended for another device", fileInfo.Name), "Error", NSAlertStyle.Critical);
								return;
							} else {
								Engine.SelectedFilename = panel.Filename;
							}
						} else if (Engine.SelectedProduct.ProductType == ProductType.FD3) {
							if (!fileInfo.Name.ToUpper ().StartsWith ("FD3.BIN", StringComparison.OrdinalIgnoreCase)) {
								MessageBox.Show (String.Format ("The file {0} is intended for another device", fileInfo.Name), "Error", NSAlertStyle.Critical);
								return;
							} else {
								Engine.SelectedFilename = panel.Filename;
							}
						}

					}


					// Reached by every accepted pick. For product types other than CCR, FD and
					// FD3, no name is set, so no box appears, but fileName is still recorded.
					ShowFwInfo();

					fileName = panel.Filename;
				}
			}
		}

		/// <summary>
		/// Hides every box and the release-notes button, then returns unless a CU or CU 1.5 name is
		/// set. Otherwise, each file header is decoded with ComPortTools.Uploader.DecodeFirmware,
		/// and a box is filled and shown only when its decode returns true.
		/// </summary>
		void ShowFwInfo () {

			groupBox.Hidden = true;
			groupBox2.Hidden = true;
			groupBox3.Hidden = true;
			groupBox4.Hidden = true;

			labelFilename.Hidden = true;

			labelFilename2.Hidden = true;

			labelFilename3.Hidden = true;

			labelVersion.Hidden = true;

			labelVersion2.Hidden = true;

			labelVersion3.Hidden = true;

			labelBuild.Hidden = true;

			labelBuild2.Hidden = true;

			labelBuild3.Hidden = true;

			labelReleased.Hidden = true;

			labelReleased2.Hidden = true;

			labelReleased3.Hidden = true;

			labelSize.Hidden = true;

			labelSize2.Hidden = true;

			labelSize3.Hidden = true;

			releaseNotesButton.Hidden = true;

			if (String.IsNullOrEmpty (Engine.SelectedFilename) && String.IsNullOrEmpty (Engine.SelectedCu15Filename)) {
				return;
			}

			if (Engine.SelectedProduct.ProductType == ProductType.CCR) {
				if (String.IsNullOrEmpty (Engine.SelectedFilename) && String.IsNullOrEmpty (Engine.SelectedCu15Filename)) {
					return;
				}

				FirmwareHeaderInfo data;
				// The same data variable is reused as the out argument for every decode, and each
				// call overwrites it.
				if (ComPortTools.Uploader.DecodeFirmware (Engine.SelectedFilename, out data)) {
					
					groupBox.Title = "CCR Liberty Control unit";

					labelFilename.StringValue = String.Format ("File: {0}", !String.IsNullOrEmpty (Engine.SelectedFilename) ? new FileInfo (Engine.SelectedFilename).Name : "File:");

					labelVersion.StringValue = String.Format ("Firmware version: {0}.{1}", data.Major, data.Minor);
					labelBuild.StringValue = String.Format ("Build: {0}", data.Build);
					// GetFwDateTime turns the header's release value into display text. "N0" adds
					// group separators to the size, for example 123456 becomes "123,456" in an
					// English culture.
					labelReleased.StringValue = String.Format ("Released: {0}", Alvotra.FirmwareManager.Utils.GetFwDateTime (data.Released));
					labelSize.StringValue = String.Format ("Size: {0} B", data.Size.ToString ("N0"));

					groupBox.Hidden = false;

					labelFilename.Hidden = false;

					labelVersion.Hidden = false;

					labelBuild.Hidden = false;

					labelReleased.Hidden = false;

					labelSize.Hidden = false;
				}


				if (ComPortTools.Uploader.DecodeFirmware (Engine.SelectedCu15Filename, out data)) {

					groupBox4.Title = "CCR Liberty Control unit 1.5";

					labelFilename4.StringValue = String.Format ("File: {0}", !String.IsNullOrEmpty (Engine.SelectedCu15Filename) ? new FileInfo (Engine.SelectedCu15Filename).Name : "File:");

					labelVersion4.StringValue = String.Format ("Firmware version: {0}.{1}", data.Major, data.Minor);
					labelBuild4.StringValue = String.Format ("Build: {0}", data.Build);
					labelReleased4.StringValue = String.Format ("Released: {0}", Alvotra.FirmwareManager.Utils.GetFwDateTime (data.Released));
					labelSize4.StringValue = String.Format ("Size: {0} B", data.Size.ToString ("N0"));

					groupBox4.Hidden = false;

					labelFilename4.Hidden = false;


					labelVersion4.Hidden = false;

					labelBuild4.Hidden = false;

					labelReleased4.Hidden = false;

					labelSize4.Hidden = false;

					// Must follow the CU decode, because groupBox.Hidden reflects its result. With
					// no CU box, the CU 1.5 box moves to the upper-left slot at x 180; otherwise
					// it stays at 380.
					if (groupBox.Hidden) {
						// CU 1.5 is only FW in first group box
						groupBox4.Frame = new CoreGraphics.CGRect (180, groupBox4.Frame.Location.Y, groupBox4.Frame.Width, groupBox4.Frame.Height);
					} else {
						groupBox4.Frame = new CoreGraphics.CGRect (380, groupBox4.Frame.Location.Y, groupBox4.Frame.Width, groupBox4.Frame.Height);
					}
				}


				if (ComPortTools.Uploader.DecodeFirmware (Engine.SelectedHsFilename, out data)) {
					
					groupBox2.Title = "CCR Liberty Handset OLED";

					labelFilename2.StringValue = String.Format ("File: {0}", !String.IsNullOrEmpty (Engine.SelectedHsFilename) ? new FileInfo (Engine.SelectedHsFilename).Name : "File:");

					labelVersion2.StringValue = String.Format ("Firmware version: {0}.{1}", data.Major, data.Minor);
					labelBuild2.StringValue = String.Format ("Build: {0}", data.Build);
					labelReleased2.StringValue = String.Format ("Released: {0}", Alvotra.FirmwareManager.Utils.GetFwDateTime (data.Released));
					labelSize2.StringValue = String.Format ("Size: {0} B", data.Size.ToString ("N0"));

					groupBox2.Hidden = false;

					labelFilename2.Hidden = false;

					labelVersion2.Hidden = false;

					labelBuild2.Hidden = false;

					labelReleased2.Hidden = false;

					labelSize2.Hidden = false;
				}
				

				if (ComPortTools.Uploader.DecodeFirmware (Engine.SelectedHstFilename, out data)) {
					
					groupBox3.Title = "CCR Liberty Handset TFT";

					labelFilename3.StringValue = String.Format ("File: {0}", !String.IsNullOrEmpty (Engine.SelectedHstFilename) ? new FileInfo (Engine.SelectedHstFilename).Name : "File:");

					labelVersion3.StringValue = String.Format ("Firmware version: {0}.{1}", data.Major, data.Minor);
					labelBuild3.StringValue = String.Format ("Build: {0}", data.Build);
					labelReleased3.StringValue = String.Format ("Released: {0}", Alvotra.FirmwareManager.Utils.GetFwDateTime (data.Released));
					labelSize3.StringValue = String.Format ("Size: {0} B", data.Size.ToString ("N0"));

					groupBox3.Hidden = false;

					labelFilename3.Hidden = false;

					labelVersion3.Hidden = false;

					labelBuild3.Hidden = false;

					labelReleased3.Hidden = false;

					labelSize3.Hidden = false;
				}


			} else if (Engine.SelectedProduct.ProductType == ProductType.FD || Engine.SelectedProduct.ProductType == ProductType.FD3) {
				// FD and FD3 have a single firmware and use only the first box, titled with the
				// product name.
				FirmwareHeaderInfo data;
				if (ComPortTools.Uploader.DecodeFirmware (Engine.SelectedFilename, out data)) {
					
					groupBox.Title = String.Format ("{0}", Engine.SelectedProduct.Name);

					labelFilename.StringValue = String.Format ("File: {0}", !String.IsNullOrEmpty (Engine.SelectedFilename) ? new FileInfo (Engine.SelectedFilename).Name : "File:");

					labelVersion.StringValue = String.Format ("Firmware version: {0}.{1}", data.Major, data.Minor);
					labelBuild.StringValue = String.Format ("Build: {0}", data.Build);
					labelReleased.StringValue = String.Format ("Released: {0}", Alvotra.FirmwareManager.Utils.GetFwDateTime (data.Released));
					labelSize.StringValue = String.Format ("Size: {0} B", data.Size.ToString ("N0"));

					groupBox.Hidden = false;

					labelFilename.Hidden = false;

					labelVersion.Hidden = false;

					labelBuild.Hidden = false;

					labelReleased.Hidden = false;

					labelSize.Hidden = false;
				}
			}


			// Reached only when a control-unit name is set; the early returns above leave the
			// button hidden.
			releaseNotesButton.Hidden = !Engine.ExistsReleaseNotes();
		}

		/// <summary>
		/// Passes straight to Engine.ViewReleaseNotes.
		/// </summary>
		void ReleaseNotesButton_Click (object sender, EventArgs e) {
			Engine.ViewReleaseNotes();
		}

		#region outlet
		/// <summary>
		/// Connected from the nib. ReleaseDesignerOutlets disposes it.
		/// </summary>
		[Outlet]
		NSButton BackButton { get; set; }

		[Outlet]
		NSTextField LabelPageHeader { get; set; }

		[Outlet]
		NSTextField LabelVersion { get; set; }

		[Outlet]
		NSButton NextButton { get; set; }
		#endregion

		#region action
		/// <summary>
		/// Commits the choice and advances. The version defaults to the latest one's VersionString.
		/// For Tag 1, the version is cut from the combo text, so "2.1 (date)" gives "2.1". For Tag
		/// 2, only the file path is stored and SelectFirmware is not called.
		/// </summary>
		[Action ("NextPageClick:")]
		void NextPageClick (NSObject sender) {

			string version = Engine.SelectedProduct.LatestFirmware(ApplicationSettings.Current.FwMangerMode).VersionString;

			if (selectedRadio.Tag == 1) {
				string selected = comboBox.StringValue;
				// With no entry selected, the click does nothing and the page stays open.
				if (String.IsNullOrEmpty (selected))
					return;

				// Entries built in ViewDidAppear always contain a space after the version, so
				// IndexOf finds one.
				version = selected.Substring (0, selected.IndexOf (' '));

				Engine.FirmwareVersion = Engine.FwVersion.Previous;

				Engine.SelectFirmware (version);

			} else if (selectedRadio.Tag == 2) {
				if (String.IsNullOrEmpty (fileName)) {
					MessageBox.Show ("Select file", "Error", NSAlertStyle.Critical);
					return;
				}

				Engine.SelectedFWFileName = fileName;

				Engine.FirmwareVersion = Engine.FwVersion.FromFile;

			} else {
				Engine.FirmwareVersion = Engine.FwVersion.Latest;

				Engine.SelectFirmware (version);
			}

			// Reached only after the branch above has stored a choice in Engine.
			Workflow.NextPage(ParentViewController, pageType);
		}

		/// <summary>
		/// Returns to the previous page without changing any Engine selection.
		/// </summary>
		[Action ("PrevPageClick:")]
		void PrevPageClick (NSObject sender) {
			Workflow.PrevPage(ParentViewController, pageType);
		}
		#endregion

		/// <summary>
		/// Disposes each outlet that is set and nulls the property, so a second call finds nothing
		/// left to dispose.
		/// </summary>
		void ReleaseDesignerOutlets ()
		{
			if (LabelPageHeader != null) {
				LabelPageHeader.Dispose ();
				LabelPageHeader = null;
			}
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
