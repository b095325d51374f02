/*
 * Builds small modal AppKit dialogs in code, and offers extension methods that apply changes to
 * buttons, text fields and progress bars on the main thread. Each dialog creates a titled window
 * with no close control and adds controls that mostly carry "X_" identifiers. It then blocks in
 * RunModalForWindow until an OK click calls StopModal, or Enter does so in the password field.
 * After that the window is closed and the value the handler captured is returned. The password
 * dialog and CustomSecureTextField pass their text through the shared static result field.
 */
using System;

using AppKit;
using CoreGraphics;
using Foundation;
using iFirmwareManager;

namespace Alvotra.FirmwareManager
{
	public static class PageTools
	{
        /// <summary>
        /// Written by the password dialog's OK handler and by Enter in CustomSecureTextField, then
        /// returned by ShowPasswordDialog. It is never cleared, so it keeps the last entered text
        /// between calls.
        /// </summary>
        public static string result;

        /**
         * \brief Funkcja tworzy okno dialogowe z tekstem oraz polem do wpisania
         *        tekstu.
         * \param[in] text Tekst w oknie dialogowym.
         * \param[in] caption Tytu³ w oknie dialogowym.
         * \return Tekst we wpisanym w okno dialogowe.
         */
        public static string ShowPasswordDialog(string text, string caption)
        {
            // Center below overrides the origin given here; only the 250 by 125 size matters.
            var window = new NSWindow(new CGRect(new CGPoint(700, 500), new CGSize(250, 125)),
                                                 NSWindowStyle.Titled,
                                                 NSBackingStore.Buffered,
                                                 false);

            window.MakeKeyAndOrderFront(null);
            window.Center();
            window.Title = caption;
            // Close then does not release the native window while the managed wrapper still refers
            // to it.
            window.ReleasedWhenClosed = false;
            window.ContentView = new NSView();

            // Wyœwietlanie i edytowanie pierwszego pola hasla.
            var y = 85;

            // Controls are stacked from the top down because AppKit's origin is at the bottom
            // left: the label sits at y 85, the field at 60 and the button at 10.
            var label_passwords = new NSTextField(new CGRect(20, y, 300, 20));
            label_passwords.StringValue = text;
            label_passwords.Identifier = "X_LABEL1";
            label_passwords.Selectable = false;
            label_passwords.BackgroundColor = NSColor.Control;
            label_passwords.Bordered = false;
            window.ContentView.AddSubview(label_passwords);

            y -= 25;

            // The secure field masks typed characters and ends the modal loop itself on Enter, so
            // Enter has the same effect as clicking OK.
            var textBox = new CustomSecureTextField(new CGRect(20, y, 210, 20));
            textBox.BezelStyle = NSTextFieldBezelStyle.Rounded;
            textBox.Identifier = "X_PASS";
            textBox.Bordered = true;
            textBox.Selectable = true;
            textBox.Enabled = true;
            textBox.Editable = true;
            window.ContentView.AddSubview(textBox);

            // Przycisk OK.
            y -= 50;
            var button = new NSButton(new CGRect(165, y, 70, 25));
            button.Identifier = "X_BTN1";
            button.Title = "OK";
            button.BezelStyle = NSBezelStyle.Rounded;
            button.SetButtonType(NSButtonType.MomentaryLightButton);
            // Stores the typed text before StopModal, so the value is in place when
            // RunModalForWindow returns.
            button.Activated += delegate (object sender, EventArgs e)
            {
                result = textBox.StringValue;

                // Zatrzymanie, aby otrzymaæ wartoœæ z pola tekstowego.
                NSApplication.SharedApplication.StopModal();
            };

            window.ContentView.AddSubview(button);
            // Gives the field keyboard focus, so typing and Enter reach it without a click.
            window.MakeFirstResponder(textBox);

            // Tworzenie modalnego okna.
            NSApplication.SharedApplication.RunModalForWindow(window);
            // Runs only after StopModal has ended the modal loop started above.
            window.Close();

            return result;
        }


        /**
         * \brief Funkcja tworzy okno dialogowe z tekstem oraz checkboxem 
         *        z tekstem.
         * \param[in] text Tekst w oknie dialogowym.
         * \param[in] caption Tytu³ w oknie dialogowym.
         * \param[in] checkBoxText Tekst w checkboxie.
         * \param[in] text2 Drugi tekst w oknie dialogowym.
         * \return Informacja czy checkbox jest zaznaczony.
         */
        public static bool ShowDialogWithCheckBox(string text, string caption, string checkBoxText, string text2)
        {
            // Same layout pattern as the password dialog, widened to 450 to hold two 430-wide
            // labels.
            var window = new NSWindow(new CGRect(new CGPoint(700, 500), new CGSize(450, 125)),
                                                 NSWindowStyle.Titled,
                                                 NSBackingStore.Buffered,
                                                 false);

            window.MakeKeyAndOrderFront(null);
            window.Center();
            window.Title = caption;
            window.ReleasedWhenClosed = false;
            window.ContentView = new NSView();

            // Etykiety z tekstem.
            var y = 100;

            // Rows from the top: the first label at y 100, the second at 75, the checkbox at 50
            // and the OK button at 25.
            var label = new NSTextField();
            label.StringValue = text;
            label.Frame = new CGRect(10, y, 430, 20);
            label.Identifier = "X_LABEL_201";
            label.BackgroundColor = NSColor.Control;
            label.TextColor = NSColor.Orange;
            label.Bordered = false;
            window.ContentView.AddSubview(label);

            y -= 25;

            var label2 = new NSTextField();
            label2.StringValue = text2;
            label2.Frame = new CGRect(10, y, 430, 20);
            label2.Identifier = "X_LABEL_201";
            label2.BackgroundColor = NSColor.Control;
            label2.TextColor = NSColor.Orange;
            label2.Bordered = false;
            window.ContentView.AddSubview(label2);

            y -= 25;

            // The Switch button type turns this NSButton into a checkbox, which starts unchecked.
            var checkBox = new NSButton() { Title = checkBoxText };
            checkBox.Frame = new CGRect(10, y, 400, 20);
            checkBox.State = NSCellStateValue.Off;
            checkBox.SetButtonType(NSButtonType.Switch);

            window.ContentView.AddSubview(checkBox);

            // Przycisk OK.
            y -= 25;

            // Captured by the OK handler, so the dialog returns the checkbox state as it was when
            // OK was clicked.
            var result = false;
            var button = new NSButton(new CGRect(185, y, 70, 25));
            button.Identifier = "X_BTN1";
            button.Title = "OK";
            button.BezelStyle = NSBezelStyle.Rounded;
            button.SetButtonType(NSButtonType.MomentaryLightButton);
            button.Activated += delegate (object sender, EventArgs e)
            {
                result = checkBox.State == NSCellStateValue.On;

                // Zatrzymanie okna modalnego.
                NSApplication.SharedApplication.StopModal();
            };

            window.ContentView.AddSubview(button);
            window.MakeFirstResponder(checkBox);

            // Tworzenie modalnego okna.
            NSApplication.SharedApplication.RunModalForWindow(window);
            window.Close();

            return result;
        }

		/// <summary>
		/// Metoda usuwa wszystkie dodatkowe kontrolki z widoku.
		/// </summary>
		/// <param name="ctrl">Kontroler widoku</param>
        public static void RemoveAllDynamicControls(NSViewController ctrl)
        {
            // If the view or its subview list is missing, nothing is removed.
            if (ctrl.View != null && ctrl.View.Subviews != null)
            {
                foreach (NSView control in ctrl.View.Subviews)
                {
                    // Matching uses Contains, not StartsWith, so an identifier with "X_" anywhere
                    // in it counts: "BOX_1" is removed as well as "X_BTN1". The report button
                    // below carries "X_BTN_SER", so this cleanup removes it too.
                    if (control != null &&
                        !string.IsNullOrEmpty(control.Identifier) &&
                        control.Identifier.Contains("X_"))
                    {
                        control.RemoveFromSuperview();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a hidden button; the caller adds it to a view and unhides it, for example with
        /// SetHidden. A click opens the report window from the Main storyboard as a modal session.
        /// Once that session ends, the handler reads the view controller's Error, ReportRecord and
        /// SendLog.
        /// </summary>
        public static NSButton CreateReportFailureButton(CGRect rect)
        {
            var btn = new NSButton(rect) { Title = "Report failure" };
            btn.Identifier = "X_BTN_SER";
            btn.BezelStyle = NSBezelStyle.RoundRect;
            btn.Hidden = true;
            btn.Activated += delegate (object sender, EventArgs e)
            {
                var controller = (NSWindowController)NSStoryboard.FromName("Main", null).InstantiateControllerWithIdentifier("ReportFailureWindowController");
                controller.Window.BackgroundColor = NSColor.White;

                var vc = (ReportFailureViewController)controller.ContentViewController;

                NSApplication.SharedApplication.RunModalForWindow(controller.Window);

                // The report is submitted only when the form reports no error. On success the
                // button hides itself again; on failure it stays visible for another attempt.
                if (!vc.Error)
                {
                    string message;
                    if (Engine.ReportFailure(vc.ReportRecord, vc.SendLog, out message))
                    {
                        MessageBox.Show(message, "Information", NSAlertStyle.Informational);
                        btn.Hidden = true;
                    }
                    else
                    {
                        MessageBox.Show(message, "Error", NSAlertStyle.Critical);
                    }
                }
            };

            return btn;
        }

        /// <summary>
        /// Each of these setters runs its assignment on the main thread through InvokeOnMainThread,
        /// so worker threads can update AppKit controls.
        /// </summary>
        public static void SetHidden(this NSButton button, bool state)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                button.Hidden = state;
            });
        }

        public static void SetEnabled(this NSButton button, bool state)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                button.Enabled = state;
            });
        }

        public static void SetTitle(this NSButton button, string title)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                button.Title = title;
            });
        }

        public static void SetStringValue(this NSTextField textField, string text)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                textField.StringValue = text;
            });
        }

        /// <summary>
        /// InvokeOnMainThread waits for the delegate to finish, which is what lets value hold the
        /// field's text on return. When called on the main thread, the delegate runs at once.
        /// </summary>
        public static string GetStringValue(this NSTextField textField)
        {
            string value = string.Empty;
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                value = textField.StringValue;
            });

            return value;
        }

        public static void SetTextColor(this NSTextField textField, NSColor color)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                textField.TextColor = color;
            });
        }

        public static void SetDoubleValue(this NSProgressIndicator progressIndicator, double value)
        {
            NSApplication.SharedApplication.InvokeOnMainThread(delegate
            {
                progressIndicator.DoubleValue = value;
            });
        }

        /// <summary>
        /// Secure text field for the password dialog that treats Enter as confirmation.
        /// </summary>
        public class CustomSecureTextField : NSSecureTextField
        {
            public CustomSecureTextField()
            {
            }
            /// <summary>
            /// Lets the runtime wrap an existing native instance.
            /// </summary>
            public CustomSecureTextField(IntPtr handle) : base(handle)
            {
            }
            public CustomSecureTextField(CGRect rect) : base(rect)
            {
            }
            public override void KeyUp(NSEvent theEvent)
            {
                // Klawisz Enter
                if (theEvent.KeyCode == 36)
                {
                    // Sets the shared result, ends the modal loop and returns without calling
                    // base, so the Enter key is consumed; every other key goes to the normal
                    // handling.
                    PageTools.result = StringValue;

                    // Odblokuje okno modalne
                    NSApplication.SharedApplication.StopModal();
                    return;
                }

                base.KeyUp(theEvent);
            }
        }
    }
}
