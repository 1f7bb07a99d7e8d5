using System.Windows;

namespace ObnoNex
{
    public partial class App : Application
    {
        // set the isRegistration flag to true if passed 'registration'
        // on begining of the application
        public bool isRegistration = false;

        // set the isRevoke flag to true if passed 'revoke'
        // on begining of the application
        public bool isRevoke = false;

        // set the isShutdown flag to true if passed 'shutdown'
        // on begining of the application
        public bool isShutdown = false;

        public App()
        {

        }

        /// <summary>
        /// Arguments match exactly and case-sensitively, in any order; unknown ones are ignored and
        /// repeats are harmless. The flags are read later through Application.Current.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            int i;

            for (i = 0; i != e.Args.Length; ++i)
            {
                if (e.Args[i] == "registration")
                    isRegistration = true;
                else if (e.Args[i] == "revoke")
                    isRevoke = true;
                else if (e.Args[i] == "shutdown")
                    isShutdown = true;
            }
        }
    }
}
