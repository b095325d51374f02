using System;

using Foundation;
using AppKit;
using CoreGraphics;

namespace iFirmwareManager
{
	public partial class CheckSerialPortPage : NSViewController
	{
		private NSTextField label;
		private NSTextField label2;
        private NSTextField label3;
        private NSTextField label4;
        private NSTextField label5;
        private NSTextField label13;
        private NSTextField label14;
        private NSTextField label15;
        private NSComboBox comboBox;
        private NSComboBox comboBox2;
        private NSComboBox comboBox3;
        private NSComboBox comboBox4;
        private NSButton checkBox;
        private NSButton reportButton;
        private bool deviceFounded;
        private bool overrideConnectionSettings;
        public PageType pageType = PageType.CheckSerialPort;

		public CheckSerialPortPage(IntPtr handle) : base(handle)
		{
			LabelVersion = new NSTextField();
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();
			                   
			Alvotra.FirmwareManager.Logger.InfoFormat(79323, "Page: {0}", pageType);
			if(this.View != null && this.View.Window != null && this.View.Window.Delegate == null) {
				this.View.Window.Delegate = new WindowDelegate();
			}

            // A non-empty location id means a device was detected but the connection failed. This
            // choice sets the header, the message, whether the override checkbox is shown and
            // whether the report button is added.
            deviceFounded = !String.IsNullOrEmpty(ComPortTools.GetLocationId());
            BackButton.Enabled = false;
            NextButton.Enabled = true;

            if (!Workflow.UsedButton)
            {
				Workflow.GotoPage(this.ParentViewController, PageType.StartPage);
				return;
			}
			Workflow.UsedButton = false;
			// ViewDidAppear runs on every appearance and rebuilds the controls below. Earlier
			// dynamic controls are removed first so they do not pile up.
			Alvotra.FirmwareManager.PageTools.RemoveAllDynamicControls(this);

			LabelVersion.StringValue = string.Format("Version {0}", EngineMac.CurrentVersion(2));
            
            // Each row moves y down before it is placed, so rows run from the top of the page
            // downwards. The message sits at 225, the checkbox at 215, and the baud, delay, page
            // delay and send-by rows at 180, 155, 130 and 105. Each combo box sits 5 points above
            // its row's label, and the unit labels share the row's y.
            var y = 350;

            this.LabelHeader.StringValue = deviceFounded ? "No connection possible" : "No device found";
                
            label = new NSTextField();
			label.Frame = new CGRect(30, y -= 125, 650, 150);
			label.Identifier = "X_TEXT_1";
			label.BackgroundColor = NSColor.Control;
			label.Bordered = false;
			label.Selectable = false;
            label.StringValue = deviceFounded ? "Your dive computer or rebreather was successfully detected, however, there has been a problem when trying to connect to it. This can be caused by a malfunctioning USB cable, incompatible operating system or outdated hardware.\n\nDo not give up, you can still try couple more things. Select Override connection settings, try to change the parameters and then press Next to try again. If you don't want to try it yourself, please contact us at support@vendor.example and we will do our best to assist you in the process!" 
                : @"It looks like there is no Alvotra dive computer or rebreather connected to your system. Please check the USB cable and verify that the device is properly connected and switched to the bootloader mode!";
            View.AddSubview(label);

            this.checkBox = new NSButton();
            this.checkBox.SetButtonType(NSButtonType.Switch);
            this.checkBox.Frame = new CGRect(30, y -= 10, 300, 25);
            this.checkBox.Identifier = "X_CHB_1";
            checkBox.StringValue = "On";
			this.checkBox.Title = "Override connection settings";
			this.checkBox.Hidden = !deviceFounded;
            this.checkBox.Activated += CheckBox_Activated;
			// overrideConnectionSettings is an instance field, so the checkbox state and the
			// visibility of the rows below are kept when the page is shown again.
			this.checkBox.State = overrideConnectionSettings ? NSCellStateValue.On : NSCellStateValue.Off;
			this.View.AddSubview(this.checkBox);

            label2 = new NSTextField();
			label2.Frame = new CGRect(40, y -= 35, 100, 25);
			label2.Identifier = "X_TEXT_2";
			label2.BackgroundColor = NSColor.Control;
			label2.Bordered = false;
			label2.Selectable = false;
            label2.StringValue = "Baud rate";
			label2.Hidden = !overrideConnectionSettings;
			View.AddSubview(label2);

			comboBox = new NSComboBox();
            comboBox.Frame = new CGRect(160, y + 5, 170, 25);
			comboBox.Add(NSObject.FromObject("115200"));
			comboBox.Add(NSObject.FromObject("38400"));
			comboBox.Add(NSObject.FromObject("19200"));
			comboBox.Add(NSObject.FromObject("9600"));
			comboBox.Add(NSObject.FromObject("4800"));
			comboBox.Add(NSObject.FromObject("2400"));
			comboBox.Add(NSObject.FromObject("1200"));
			comboBox.Identifier = "X_CB_1";
			comboBox.Selectable = false;
			// Each combo box is preselected with the uploader's current value, so Next writes back
			// the current settings unless the user changes them.
			comboBox.Select(NSObject.FromObject(ComPortTools.Uploader.BaudRate.ToString()));
			comboBox.Hidden = !overrideConnectionSettings;
			View.AddSubview(comboBox);

            label3 = new NSTextField();
			label3.Frame = new CGRect(40, y -= 25, 100, 25);
			label3.Identifier = "X_TEXT_3";
			label3.BackgroundColor = NSColor.Control;
			label3.Bordered = false;
			label3.Selectable = false;
            label3.StringValue = "Delay";
            // For the two Liberty write actions, only the baud rate row is shown even with
            // override on. The delay, page delay and send-by rows and their unit labels stay
            // hidden. CheckBox_Activated repeats this condition, so both places must change
            // together.
            label3.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label3);

			comboBox2 = new NSComboBox();
            comboBox2.Frame = new CGRect(160, y + 5, 170, 25);
            comboBox2.Add(NSObject.FromObject("0"));
			comboBox2.Add(NSObject.FromObject("500"));
			comboBox2.Add(NSObject.FromObject("1000"));
			comboBox2.Add(NSObject.FromObject("1500"));
			comboBox2.Add(NSObject.FromObject("2000"));
			comboBox2.Add(NSObject.FromObject("2500"));
			comboBox2.Add(NSObject.FromObject("3000"));
			comboBox2.Add(NSObject.FromObject("3500"));
			comboBox2.Add(NSObject.FromObject("4000"));
			comboBox2.Identifier = "X_CB_2";
			comboBox2.Selectable = false;
			comboBox2.Select(NSObject.FromObject(ComPortTools.Uploader.FdDelayValue.ToString()));
            comboBox2.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(comboBox2);

            label13 = new NSTextField();
            label13.Frame = new CGRect(340, y, 100, 25);
            label13.Identifier = "X_TEXT_13";
			label13.BackgroundColor = NSColor.Control;
			label13.Bordered = false;
			label13.Selectable = false;
			label13.StringValue = "microseconds";
			label13.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label13);

            label4 = new NSTextField();
            label4.Frame = new CGRect(40, y -= 25, 100, 25);
			label4.Identifier = "X_TEXT_4";
			label4.BackgroundColor = NSColor.Control;
			label4.Bordered = false;
			label4.Selectable = false;
            label4.StringValue = "Page delay";
            label4.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label4);

			comboBox3 = new NSComboBox();
            comboBox3.Frame = new CGRect(160, y + 5, 170, 25);
			comboBox3.Add(NSObject.FromObject("0"));
			comboBox3.Add(NSObject.FromObject("1000"));
			comboBox3.Add(NSObject.FromObject("1500"));
			comboBox3.Add(NSObject.FromObject("2000"));
			comboBox3.Add(NSObject.FromObject("2500"));
			comboBox3.Add(NSObject.FromObject("3000"));
			comboBox3.Add(NSObject.FromObject("3500"));
			comboBox3.Add(NSObject.FromObject("4000"));
			comboBox3.Identifier = "X_CB_3";
			comboBox3.Selectable = false;
			comboBox3.Select(NSObject.FromObject(ComPortTools.Uploader.FdDelayPageValue.ToString()));
            comboBox3.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(comboBox3);

            label14 = new NSTextField();
            label14.Frame = new CGRect(340, y, 100, 25);
            label14.Identifier = "X_TEXT_13";
			label14.BackgroundColor = NSColor.Control;
			label14.Bordered = false;
			label14.Selectable = false;
			label14.StringValue = "microseconds";
			label14.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label14);

            label5 = new NSTextField();
			label5.Frame = new CGRect(40, y -= 25, 100, 25);
			label5.Identifier = "X_TEXT_5";
			label5.BackgroundColor = NSColor.Control;
			label5.Bordered = false;
			label5.Selectable = false;
            label5.StringValue = "Send data by";
            label5.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label5);

			comboBox4 = new NSComboBox();
            comboBox4.Frame = new CGRect(160, y + 5, 170, 25);
			comboBox4.Add(NSObject.FromObject("1"));
			comboBox4.Add(NSObject.FromObject("8"));
			comboBox4.Add(NSObject.FromObject("16"));
			comboBox4.Add(NSObject.FromObject("32"));
			comboBox4.Add(NSObject.FromObject("64"));
			comboBox4.Add(NSObject.FromObject("128"));
			comboBox4.Identifier = "X_CB_4";
			comboBox4.Selectable = false;
			comboBox4.Select(NSObject.FromObject(ComPortTools.Uploader.SendFreedomDataBy.ToString()));
            comboBox4.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(comboBox4);

            label15 = new NSTextField();
            label15.Frame = new CGRect(340, y, 100, 25);
            label15.Identifier = "X_TEXT_15";
			label15.BackgroundColor = NSColor.Control;
			label15.Bordered = false;
			label15.Selectable = false;
			label15.StringValue = "bytes";
			label15.Hidden = !overrideConnectionSettings || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs;
            View.AddSubview(label15);

			// The failure report button is offered only when a device was detected.
			if(deviceFounded) {
                this.reportButton = Alvotra.FirmwareManager.PageTools.CreateReportFailureButton(new CGRect(30, 65, 120, 30));
                this.View.AddSubview(this.reportButton);
                Alvotra.FirmwareManager.PageTools.SetHidden(this.reportButton, false);
            }
        }

		/// <summary>
		/// Shows or hides the override rows to match the checkbox and records the choice for the
		/// next appearance. When checked, the baud rate row is always shown. The other rows follow
		/// the same Liberty rule used in ViewDidAppear.
		/// </summary>
		void CheckBox_Activated(object sender, EventArgs e)
		{
			NSButton check = sender as NSButton;
			if(check.State == NSCellStateValue.On) {
				this.label2.Hidden = false;
				this.label3.Hidden = this.label4.Hidden = this.label5.Hidden = this.label13.Hidden = this.label14.Hidden = this.label15.Hidden = (Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs);
				this.comboBox.Hidden = false;
				this.comboBox2.Hidden = this.comboBox3.Hidden = this.comboBox4.Hidden = (Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyCu || Alvotra.FirmwareManager.Engine.SelectedAction == Alvotra.FirmwareManager.Engine.Action.WriteFirmwareLibertyHs);
                overrideConnectionSettings = true;
			}
            else {
                this.label2.Hidden = this.label3.Hidden = this.label4.Hidden = this.label5.Hidden = this.label13.Hidden = this.label14.Hidden = this.label15.Hidden = this.comboBox.Hidden = this.comboBox2.Hidden = this.comboBox3.Hidden = this.comboBox4.Hidden = true;
                overrideConnectionSettings = false;
            }
		}

		#region -- Designer events --
		partial void NextButtonClick(NSObject sender)
		{
            // All four values are copied to the uploader whether or not override is checked or the
            // rows are visible. int.Parse depends on every list entry being a plain integer
            // string.
            ComPortTools.Uploader.BaudRate = int.Parse(this.comboBox.SelectedValue.ToString());
			ComPortTools.Uploader.FdDelayValue = int.Parse(this.comboBox2.SelectedValue.ToString());
			ComPortTools.Uploader.FdDelayPageValue = int.Parse(this.comboBox3.SelectedValue.ToString());
			ComPortTools.Uploader.SendFreedomDataBy = int.Parse(this.comboBox4.SelectedValue.ToString());

            Alvotra.FirmwareManager.DeviceType type;
			// The page advances only when a port is selected. Otherwise it stays here so the user
			// can change the settings and press Next again.
			if(ComPortTools.SelectComPort(ComPortTools.Uploader, out type)) {
				Workflow.NextPage(this.ParentViewController, this.pageType);
			}
		}

		partial void PrevButtonClick(NSObject sender)
		{
			Workflow.PrevPage(this.ParentViewController, this.pageType);
		}
		#endregion
	}
}
