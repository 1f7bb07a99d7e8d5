/*
 * Drives the setup steps for a logon credential: registering a device, activating a credential,
 * and revoking both. The constructor splits the current Windows identity into domain and user and
 * picks the labels used later. UpdateAccountButton reads registry state through the shared
 * galvotixCore instance and sets which step panels and buttons are active, and it reruns on every
 * activation. DeviceRegistration needs administrator rights and offers an elevated restart
 * otherwise. It generates an id, keys and a key pair, shows DeviceRegWindow, and stores the
 * encrypted URI once the user's code is verified. Start arguments read by App are acted on after
 * the window loads.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObnoNex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Filled once by the constructor and read by the display-name, service and account logic;
        /// an empty string means unknown.
        /// </summary>
        private string machine = "";
        private string domain = "";
        private string user = "";
        private string service = "";

        /// <summary>
        /// One shared instance serves every registry and crypto call in this window;
        /// DeviceRegistration calls InitCore on it and ends with ReleaseCryptoKey on it.
        /// </summary>
        GALVOTIX galvotixCore = new GALVOTIX();

        public MainWindow()
        {
            InitializeComponent();

            string[] names =
                WindowsIdentity.GetCurrent().Name.Split('\\');

            if (names != null && names.Length > 1)
            {
                // DOMAIN\
                domain = names[0];
                // the user
                user = names[1];
            }
            else if (names != null && names.Length > 0)
            {
                user = names[0];
            }

            machine = Environment.MachineName;

            // A local account leaves the domain empty, so the machine name stands in for it from
            // here on.
            if (String.IsNullOrEmpty(domain))
                domain = machine;

            // Net effect: service is the domain, else the machine name, else "GALVOTIX"; it becomes
            // the service label of the QR URI.
            service = domain;

            if (String.IsNullOrEmpty(domain))
                service = machine;

            if (String.IsNullOrEmpty(domain))
                service = "GALVOTIX";

            // The prefix shows at a glance whether the runas restart took effect.
            if (IsAdministrator())
                Title = "Administrator: " + Title;

            // Sets the step panels before the window is first shown.
            UpdateAccountButton();
        }

        /// <summary>
        /// Acts on the start arguments once the window has loaded, in order on the window's
        /// Dispatcher: registration, then revoke, then shutdown closes the window.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;

            // The short delay and Dispatcher.Invoke run these steps on the UI thread once loading
            // has finished, since they open dialogs and may close this window.
            Task.Delay(100).ContinueWith((_) => Dispatcher.Invoke(() =>
            {
                if (app.isRegistration)
                {
                    // An already registered account is skipped, so starting again with
                    // 'registration' does not create a second device.
                    if (!IsAccountRegistered())
                    {
                        UpdateAccountButton();
                        DeviceRegistration();
                    }
                }

                // Registration or revoke may have closed the window already.
                if (app.isRevoke && IsVisible)
                    RemoveButton_Click(RemoveButton, e);

                if (app.isShutdown && IsVisible)
                    Close();
            }));
        }

        /// <summary>
        /// Registered needs all four: DeviceID and AuthCode plus the provider's InprocServer32
        /// default value and its "galvotixCore" value. Empty strings count as absent, which is how
        /// revoke clears them.
        /// </summary>
        private bool IsAccountRegistered()
        {
            if (String.IsNullOrEmpty(galvotixCore.RegReadKey("DeviceID")))
                return false;

            if (String.IsNullOrEmpty(galvotixCore.RegReadKey("AuthCode")))
                return false;

            if (String.IsNullOrEmpty(galvotixCore.RegRootReadKey("CLSID\\{a7b04f1b-2926-42f5-97d0-65ccfe433b43}\\InprocServer32", null)))
                return false;

            if (String.IsNullOrEmpty(galvotixCore.RegRootReadKey("CLSID\\{a7b04f1b-2926-42f5-97d0-65ccfe433b43}\\InprocServer32", "galvotixCore")))
                return false;

            return true;
        }

        /// <summary>
        /// Activation means a non-empty Credential value; this window only clears it on revoke, and
        /// UpdateAccountButton checks it only once registration holds.
        /// </summary>
        private bool IsAccountActivated()
        {
            if (String.IsNullOrEmpty(galvotixCore.RegReadKey("Credential")))
                return false;

            return true;
        }

        /// <summary>
        /// Because the constructor copies the machine name into an empty domain, the first branch
        /// runs only when both are empty and then yields the bare user; otherwise domain DOM and
        /// user usr give usr@DOM.
        /// </summary>
        private string getAccountDisplayName()
        {
            string username = "Undefined";

            if (String.IsNullOrEmpty(domain))
            {
                if (!String.IsNullOrEmpty(machine))
                    username = user + "@" + machine;
                else
                    username = user;
            }
            else
            {
                username = user + "@" + domain;
            }

            return username;
        }

        /// <summary>
        /// Three states: not registered enables only step one; registered but not activated enables
        /// step two; activated marks step three as done. Finished steps are dimmed to 0.6 and steps
        /// not yet reachable to 0.3.
        /// </summary>
        private void UpdateAccountButton()
        {
            UserNameTextBlock.Text = getAccountDisplayName();

            if (IsAccountRegistered())
            {
                StepPanel1.Opacity = 0.6;
                DeviceButton.IsEnabled = false;

                if (IsAccountActivated())
                {
                    StepPanel2.Opacity = 0.6;
                    StepPanel3.Opacity = 1;

                    Step1ArrowImage.Visibility = Visibility.Collapsed;
                    Step2ArrowImage.Visibility = Visibility.Collapsed;
                    EnrolledCheckedImage.Visibility = Visibility.Visible;

                    CredentialButton.IsEnabled = false;
                    EnrolledButton.IsEnabled = true;
                }
                else
                {
                    StepPanel2.Opacity = 1;
                    StepPanel3.Opacity = 0.3;

                    Step1ArrowImage.Visibility = Visibility.Collapsed;
                    Step2ArrowImage.Visibility = Visibility.Visible;
                    EnrolledCheckedImage.Visibility = Visibility.Collapsed;

                    CredentialButton.IsEnabled = true;
                    EnrolledButton.IsEnabled = false;
                }

                // Revoke is offered in both registered states.
                RemoveButton.IsEnabled = true;
            }
            else
            {
                StepPanel1.Opacity = 1;
                StepPanel2.Opacity = 0.3;
                StepPanel3.Opacity = 0.3;

                Step1ArrowImage.Visibility = Visibility.Visible;
                Step2ArrowImage.Visibility = Visibility.Collapsed;
                EnrolledCheckedImage.Visibility = Visibility.Collapsed;

                DeviceButton.IsEnabled = true;
                CredentialButton.IsEnabled = false;
                EnrolledButton.IsEnabled = false;
                RemoveButton.IsEnabled = false;
            }
        }

        private void DeviceButton_Click(object sender, RoutedEventArgs e)
        {
            DeviceRegistration();
        }

        /// <summary>
        /// Nothing happens when the user name is empty.
        /// </summary>
        private void DeviceRegistration()
        {
            if (!String.IsNullOrEmpty(user))
            {
                // Without elevation it offers to relaunch this executable with the runas verb and
                // closes this window once the new process has started; a declined prompt leaves
                // everything unchanged.
                if (!IsAdministrator())
                {
                    if (MessageBox.Show(
                        "Administrator permission is required for device registration. Would you like to restart with administrator permission?",
                        "Permission",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        try
                        {
                            ProcessStartInfo procInfo = new ProcessStartInfo();
                            procInfo.UseShellExecute = true;
                            procInfo.FileName = Environment.ProcessPath;
                            procInfo.WorkingDirectory = Environment.CurrentDirectory;
                            procInfo.Verb = "runas";

                            Process.Start(procInfo);
                        }
                        catch(Exception)
                        {
                            // Returning without Close keeps this window open when the elevated
                            // start fails or is refused.
                            return;
                        }

                        Close();
                    }

                    return;
                }

                // The first registry write decides whether to go on; a failure ends the whole
                // application, not just this step.
                if (!galvotixCore.RegMakeKey("{a7b04f1b-2926-42f5-97d0-65ccfe433b43}", "GALVOTIX Credential Provider"))
                {
                    MessageBox.Show("Failed to access credential registry. Administrator permission required to run this program.",
                        "GALVOTIX Credential",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    MessageBox.Show("The GALVOTIX Credential will exit.",
                        "Exit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // A false result from CheckSystemFiles also shuts the application down before any
                // key is made.
                if (!galvotixCore.CheckSystemFiles(true))
                {
                    MessageBox.Show("Required system files are missing. Please install the program again.",
                        "GALVOTIX Credential",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    MessageBox.Show("The GALVOTIX Credential will exit.",
                        "Exit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // The display name goes in as the account argument and the account computed below
                // goes in as the issuer, following DeviceRegWindow's parameter order.
                string accountDisplayName = getAccountDisplayName();

                // account is the machine name, else the domain, else "GALVOTIX".
                string account = machine;

                if (String.IsNullOrEmpty(account) && !String.IsNullOrEmpty(domain))
                    account = domain;

                if (String.IsNullOrEmpty(account))
                    account = "GALVOTIX";

                // The device id and both keys come from new calls on every run; only the device id
                // reaches the registry here, while the two keys are used only inside the dialog to
                // derive its secret.
                string deviceId = galvotixCore.GenDeviceId();
                string deviceKey = galvotixCore.KeyGen(32);
                string authKey = galvotixCore.KeyGen(32);

                string secretX = galvotixCore.GenSecret(deviceId);
                string secretY = galvotixCore.GenSecret(secretX);

                // machineKey comes from a chain: secretX from the device id, secretY from secretX,
                // then machineKey from the two joined. It is then handed with its length to
                // InitCore before any key work.
                string machineKey = galvotixCore.GenSecret(secretX + secretY);

                // Init by machineKey
                galvotixCore.InitCore(machineKey, machineKey.Length);

                // Buffer sizes and key settings for GenKeyPairPEM_Ex; the strings are pre-filled
                // with NUL characters to a fixed length and passed by ref for the call to fill.
                int priKeyPEMSize = 4096;
                int pubKeyPEMSize = 2048;
                int passPhraseSize = 8;

                string priKeyPEM = new string('\0', priKeyPEMSize);
                string pubKeyPEM = new string('\0', priKeyPEMSize);

                // NOTE:
                //      This generates the Private and Public keypair in PEM.
                galvotixCore.GenKeyPairPEM_Ex(
                    ref priKeyPEM, priKeyPEMSize,
                    ref pubKeyPEM, priKeyPEMSize,
                    (uint)pubKeyPEMSize, passPhraseSize, null);

                // Both PEM strings are stored before the dialog opens, so they are written whether
                // or not the registration completes.
                galvotixCore.RegWriteKey("PriKey", priKeyPEM);
                galvotixCore.RegWriteKey("PubKey", pubKeyPEM);

                DeviceRegWindow wnd = new DeviceRegWindow(
                    deviceId,
                    deviceKey,
                    authKey,
                    service,
                    accountDisplayName,
                    account);

                // Only a verified OTP code, shown as DialogResult true, leads to storing the
                // device id and AuthCode.
                if (wnd.ShowDialog() == true)
                {
                    // Encrypt authuri using account-unique machineKey (not activation code). 
                    uint outBase64Size = 4096;
                    string outBase64 = new String('\0', (int)outBase64Size);

                    // EncryptB64 fills outBase64 in place and reports the produced size through
                    // outBase64Size; a nonzero return counts as failure.
                    int result = galvotixCore.EncryptB64(
                        wnd.authuri,
                        (uint)wnd.authuri.Length,
                        ref outBase64,
                        out outBase64Size,
                        1,
                        0);

                    // The checks short-circuit in order: the provider is created only after
                    // encryption succeeds, and AuthCode is written only after DeviceID. A failure
                    // part-way leaves the earlier writes in place and shows one error.
                    if (result != 0 ||
                        !galvotixCore.RegCreateProvider() ||
                        !galvotixCore.RegWriteKey("DeviceID", wnd.deviceId) ||
                        !galvotixCore.RegWriteKey("AuthCode", outBase64)
                        )
                    {
                        MessageBox.Show("Failed to authentication device setup. You may need administrator permission.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                    // The refresh runs after either outcome, so the panels show whatever registry
                    // state resulted.
                    UpdateAccountButton();
                }

                // Runs whether the dialog was accepted or cancelled, pairing with the InitCore
                // call above.
                galvotixCore.ReleaseCryptoKey();
            }
        }

        /// <summary>
        /// Needs the same elevation as registration and offers the same runas restart; when nothing
        /// is registered it does nothing.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsAdministrator())
            {
                if (MessageBox.Show(
                    "Credentials revocation requires administrator permission. Would you like to restart with administrator permission?",
                    "Permission",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try
                    {
                        ProcessStartInfo procInfo = new ProcessStartInfo();
                        procInfo.UseShellExecute = true;
                        procInfo.FileName = Environment.ProcessPath;
                        procInfo.WorkingDirectory = Environment.CurrentDirectory;
                        procInfo.Verb = "runas";

                        Process.Start(procInfo);
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    Close();
                }

                return;
            }

            if (IsAccountRegistered())
            {
                if (MessageBox.Show(
                    "Are you sure you want to revoke registered device and credentials?",
                    "Revoke",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Empty strings are enough, because IsAccountRegistered and IsAccountActivated
                    // treat an empty value as absent.
                    galvotixCore.RegWriteKey("DeviceID", "");
                    galvotixCore.RegWriteKey("AuthCode", "");
                    galvotixCore.RegWriteKey("Credential", "");
                    galvotixCore.RegWriteKey("Domain", "");
                    galvotixCore.RegWriteKey("Username", "");
                    galvotixCore.RegWriteKey("PriKey", "");
                    galvotixCore.RegWriteKey("PubKey", "");

                    galvotixCore.RegDeleteProvider();

                    // The refresh returns the panels to the unregistered state before the
                    // confirmation appears.
                    UpdateAccountButton();

                    MessageBox.Show("Your GALVOTIX Credentials has been revoked.",
                        "Revoked",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Rechecking the registry each time the window gains focus picks up changes made while it
        /// was in the background, such as an activation done at the sign-in screen.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            // Update UI (for later use)
            UpdateAccountButton();
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(
            new ProcessStartInfo()
            {
                FileName = "https://www.vendor.example/#/windowsLogon",
                UseShellExecute = true
            });
        }

        private void CredentialButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "You can enroll your credentials in the Sign-in options of the Windows logon screen. Would you like to log on again now?",
                "Enrollment",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // shutdown.exe with -l logs the current user off, which brings up the sign-in
                // screen where enrollment happens.
                Process.Start("shutdown.exe", "-l");
            }
        }

        private void EnrolledButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("The credential is activated. You can log on into Windows using your GALVOTIX Credentials.",
                "Activated",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            // Without an assembly version there is no path to ask for, so the click does nothing.
            Version? version = Assembly.GetExecutingAssembly().GetName().Version;

            if(version != null)
            {
                using var client = new HttpClient();
                client.BaseAddress = new Uri("https://cdn.vendor.example");
                // NoCache asks caches along the way to revalidate, so the reply reflects the
                // current file.
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue() { NoCache = true };

                // The request path embeds the running assembly version after a 'v', so each
                // release asks about its own file.
                string url = "credential-provider/v" + version.ToString() + "/version.txt";

                HttpResponseMessage response;

                // Offline, or with the update site out of reach, GetAsync throws.
                try
                {
                    response = await client.GetAsync(url);
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        "Failed to connect to the update site. Please check the network connection.",
                        "vendor.example",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                using (response)
                {
                    string? text = await response.Content.ReadAsStringAsync();
                    if (text != null)
                    {
                        text = text.Trim();

                        // An update is reported only when the trimmed reply has the same length as
                        // the current version string and differs from it; a reply of any other
                        // length, such as an error page body, falls through to the no-update
                        // message.
                        if (version.ToString().Length == text.Length &&
                            version.ToString() != text)
                        {
                            string extra = "Current Version : " + version.ToString() + "\n";
                            extra += "New version : " + text;

                            if(MessageBox.Show(
                                "An updated version is now available. Would you like to visit update site for more informations?" + "\n\n" + extra,
                                "Update",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Information) == MessageBoxResult.Yes)
                            {
                                Process.Start(
                                    new ProcessStartInfo()
                                    {
                                        FileName = "https://www.vendor.example/#/windowsLogonUpdate",
                                        UseShellExecute = true
                                    });
                            }
                        }
                        else
                        {
                            MessageBox.Show(
                                "No available updated version.",
                                "vendor.example",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            "No available updated version.",
                            "vendor.example",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
            }
        }

        /// <summary>
        /// True only when the current token is in the built-in Administrators role; under UAC an
        /// unelevated administrator gets false, which is what triggers the runas offers.
        /// </summary>
        private bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            if (identity != null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
                
            return false;
        }
    }
}
