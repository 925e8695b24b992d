/*
 * Logs a user in by typed name and password, or by a scanned barcode that holds the user id, and
 * stores the user in the FormStack session under currentUser. In force-auth mode it stores nothing
 * there. Instead it keeps the chosen user id and password hash in static fields, so that
 * TryForceAuthSecondLogin can check them again later and install that user. TryAutologin skips the
 * form by using the AutoLoginUser setting, with no password check.
 */
using System;

using Android.Text;
using Android.Widget;

using Alnotor.Barcoding;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
    public class BarcodeLoginForm : Form
    {
        /// <summary>
        /// Set only by Accept in force-auth mode, and read back through FindForceAuthUser.
        /// </summary>
        static string _forceAuthUser;
        readonly EditText _user;
        readonly EditText _password;

        public static bool IsForceAuth { get; set; }
        public static string ForceAuthPwd { get; private set; }

        public BarcodeLoginForm()
        {
            Text = LR.Get("Login");
            _user = new EditText(Context) { Hint = LR.Get("User") };
            _password = new EditText(Context) { Hint = LR.Get("Password"), InputType = InputTypes.ClassText | InputTypes.TextVariationPassword };
            var ok = new Button(Context) { Text = LR.Get("OK") };
            ok.Click += (s, e) => ProcessEnter();
            AddView(_user);
            AddView(_password);
            AddView(ok);
        }

        protected override void OnOpened()
        {
            base.OnOpened();
            // Clears any earlier user and force-auth hash each time the form is shown, so closing
            // without a login leaves no user set.
            FormStack.Session["currentUser"] = null;
            ForceAuthPwd = null;
        }

        public override bool ProcessEnter()
        {
            var name = _user.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(LR.Get("Enter the user name"));
                return true;
            }
            // Passwords are compared as MD5 hex strings, and an empty field hashes the empty
            // string.
            var hash = MD5.Hash(_password.Text ?? "");
            var user = FindUser(name, hash);
            if (user == null)
            {
                MessageBox.Show(LR.Get("Wrong user or password"));
                return true;
            }
            Accept(user, hash);
            return true;
        }

        public override void ProcessScan(ScanEventArgs e)
        {
            // The barcode data is matched as a user id only, never as a name, and no password is
            // asked for.
            var user = Environment.Users.FindById(e.BarcodeData.Data?.Trim());
            if (user == null)
            {
                MessageBox.Show(LR.Get("Wrong user or password"));
                return;
            }
            e.Handled = true;
            // A user with no stored password gets the hash of the empty string. This keeps
            // ForceAuthPwd non-empty for any found user, which FindForceAuthUser requires.
            Accept(user, string.IsNullOrEmpty(user.Password) ? MD5.Hash("") : user.Password);
        }

        void Accept(User user, string passwordHash)
        {
            if (IsForceAuth)
            {
                _forceAuthUser = user.Id;
                ForceAuthPwd = passwordHash;
            }
            else
            {
                FormStack.Session["currentUser"] = user;
            }
            Close();
        }

        static User FindUser(string name, string passwordHash)
        {
            // The name is tried as an exact id first, then as a case-insensitive name. A stored
            // password that is empty or equal to the EmptyHash constant accepts any input.
            // Otherwise the hex hashes must match ignoring case, so a stored "AB12" matches a
            // computed "ab12".
            var user = Environment.Users.FindById(name) ?? Environment.Users.FindByName(name);
            var stored = user?.Password;
            var ok = user != null && (string.IsNullOrEmpty(stored) || MD5.IsMD5FromEmptyString(stored) || string.Equals(stored, passwordHash, StringComparison.OrdinalIgnoreCase));
            return ok ? user : null;
        }

        internal static User FindForceAuthUser()
        {
            // Looks the user up again by id with the saved hash, so it succeeds only while that
            // user still exists and the password still matches.
            return string.IsNullOrEmpty(ForceAuthPwd) || _forceAuthUser == null ? null : FindUser(_forceAuthUser, ForceAuthPwd);
        }

        public static bool TryForceAuthSecondLogin()
        {
            if (!IsForceAuth)
            {
                return false;
            }
            var user = FindForceAuthUser();
            // Force-auth mode and the saved hash are cleared whether or not the user is found, so
            // one force-auth login can succeed here at most once.
            IsForceAuth = false;
            ForceAuthPwd = null;
            if (user == null)
            {
                return false;
            }
            FormStack.Session["currentUser"] = user;
            return true;
        }

        public static bool TryAutologin()
        {
            var name = MainApp.Configuration["login"]["AutoLoginUser"];
            var user = string.IsNullOrEmpty(name) ? null : Environment.Users.FindById(name) ?? Environment.Users.FindByName(name);
            if (user == null)
            {
                return false;
            }
            FormStack.Session["currentUser"] = user;
            return true;
        }
    }
}
