/*
 * Shows a small notification window in the bottom-right of the primary screen, with a title,
 * message, optional icon and buttons chosen by style. If WaitForUserInput is set, Show first waits
 * for a 100 ms timer to see recent user input. It then starts a background thread that sleeps for
 * the duration, repeating while the pointer is over the toast, and posts Close back through the UI
 * context captured in Initialize. The Closing handler cancels the first close and plays a
 * storyboard, and only its completion lets the real close through.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Forms;
using WPFToolKitExtended.Windows;
using System.Windows.Interop;

namespace SMSFromPC_Server
{
    public partial class ToastWindow : Window
    {
        /// <summary>
        /// Set only once the closing storyboard finishes. Until then every Closing is cancelled,
        /// and the worker thread gives up once it sees this set.
        /// </summary>
        private bool allowClosing;
        /// <summary>
        /// Written by the mouse handlers on the UI thread and read by the worker thread to postpone
        /// closing.
        /// </summary>
        private bool isMouseOver;
        /// <summary>
        /// Milliseconds the worker thread sleeps per pass, passed straight to Thread.Sleep.
        /// </summary>
        private int showDuration;
        private DispatcherTimer idleTimer;
        /// <summary>
        /// Stays null until a button sets it, and ShowDialog returns it.
        /// </summary>
        private bool? dialogResult;
        private SynchronizationContext context;
        private ToastWindowStyle toastStyle;
        
        #region Win32 Methods

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO 
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 dwTime;
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
        }

        /// <summary>
        /// Gives whole seconds since the last keyboard or mouse input by subtracting the input tick
        /// from the current tick. For example, now at 50,000 ms and last input at 47,600 ms gives
        /// 2,400 ms, which is returned as 2. Input in the last second, a failed call or a negative
        /// difference all give 0.
        /// </summary>
        private static int GetLastInputTime()
        {
            int returnval = 0;
            LASTINPUTINFO lastinputinfo = new LASTINPUTINFO();
            // GetLastInputInfo needs cbSize set to the struct size before the call.
            lastinputinfo.cbSize = (uint)Marshal.SizeOf(lastinputinfo);
            lastinputinfo.dwTime = 0;
            int envticks = Environment.TickCount; // Same as GetTickCount but wraps around every 49.7 days
            if (GetLastInputInfo(ref lastinputinfo))
            {
                // Casting to int keeps the subtraction in the same wrapped range as
                // Environment.TickCount.
                int lastinputtick = (int)lastinputinfo.dwTime;
                returnval = envticks - lastinputtick;
            }

            if (returnval <= 0)
                return 0;

            return (returnval / 1000);  // convert from millisec to sec
        }

        #endregion

        /// <summary>
        /// Shared by every constructor and run first, because InitializeComponent creates the
        /// buttons and resources the later steps touch.
        /// </summary>
        private void Initialize()
        {
            InitializeComponent();
   
            // Matches Close, the default value of toastStyle, since the two-argument and
            // parameterless constructors never run the ToastStyle setter.
            this.Ok_Button.Visibility = Visibility.Hidden;

            context = SynchronizationContext.Current;

            var screen = Screen.PrimaryScreen;

            // Places the window 2 above the working area's bottom and 20 in from its right edge.
            // For example, a bottom of 1040 with a height of 100 gives a Top of 938.
            Top = screen.WorkingArea.Bottom - this.Height - 2;
            Left = screen.WorkingArea.Right - this.Width - 20;
        }
        
        /// <summary>
        /// When true, the countdown starts only after user input is seen, so it does not run out
        /// while nobody is using the PC.
        /// </summary>
        public bool WaitForUserInput = true;

        public ToastWindow(string title, string message)
        {
            Initialize();

            SetToastData(title, message, null); 
        }

        public ToastWindow(string title, string message, ToastWindowStyle style)
        {
            Initialize();

            SetToastData(title, message, null);

            // Set after Initialize so the setter finds the buttons already created.
            ToastStyle = style;
        }

        public ToastWindow(string title, string message, BitmapImage icon, ToastWindowStyle style)
        {
            Initialize();

            SetToastData(title, message, icon);

            ToastStyle = style;
        }

        public ToastWindow() 
        {
            Initialize();
        }

        /// <summary>
        /// Each style shows or hides the two buttons and labels them from the resources. None hides
        /// both, and an unknown value leaves the buttons as they were.
        /// </summary>
        public ToastWindowStyle ToastStyle
        {
            get
            {
                return toastStyle;
            }
            set
            {
                toastStyle = value;
                switch (toastStyle)
                {
                    case ToastWindowStyle.OkCancel:
                        this.Ok_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Content = ToastWindow_Res.Cancel_Button;
                        this.Ok_Button.Content = ToastWindow_Res.Ok_Button;
                        break;
                    case ToastWindowStyle.Close:
                        this.Ok_Button.Visibility = Visibility.Hidden;
                        this.Close_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Content = ToastWindow_Res.Close_Button;
                        break;
                    case ToastWindowStyle.AcceptCancel:
                        this.Ok_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Content = ToastWindow_Res.Cancel_Button;
                        this.Ok_Button.Content = ToastWindow_Res.Accept_Button;
                        break;
                    case ToastWindowStyle.OpenClose:
                        this.Ok_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Content = ToastWindow_Res.Close_Button;
                        this.Ok_Button.Content = ToastWindow_Res.Open_Button;
                        break;    
                    case ToastWindowStyle.AnswerDecline:
                        this.Ok_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Visibility = Visibility.Visible;
                        this.Close_Button.Content = ToastWindow_Res.Decline_Button;
                        this.Ok_Button.Content = ToastWindow_Res.Answer_Button;
                        break;    
                    case ToastWindowStyle.None:
                        this.Ok_Button.Visibility = Visibility.Hidden;
                        this.Close_Button.Visibility = Visibility.Hidden;
                        break;
                    default:
                        break;
                }
            }
        }

        private void ToastWindowForm_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Counts down off the UI thread so Thread.Sleep never blocks the window.
        /// </summary>
        private void StartClosing()
        {
            // close the window
            Thread closeDurationThread = new Thread(
              new ParameterizedThreadStart(CloseDurationThread));

            // A background thread, so a toast still counting down does not keep the app running.
            closeDurationThread.IsBackground = true;
            closeDurationThread.Start(showDuration);
        }

        /// <summary>
        /// The duration is in milliseconds. With WaitForUserInput set, the countdown waits for the
        /// idle timer; otherwise it starts at once.
        /// </summary>
        public void Show(int duration)
        {
            showDuration = duration;

            base.Show();

            if (WaitForUserInput)
            {
                idleTimer = new DispatcherTimer();
                // GetLastInputTime reports whole seconds, so polling every 100 ms starts the
                // countdown within about a second of any input.
                idleTimer.Interval = TimeSpan.FromMilliseconds(100);
                idleTimer.Tick += new EventHandler(idleTimer_Tick);
                idleTimer.Start();                
            }
            else
            {
                StartClosing();
            }
        }

        void idleTimer_Tick(object sender, EventArgs e)
        {
            var idleTimeInSeconds = GetLastInputTime();

            // 0 means input in the last second or a failed query. The timer is stopped so only one
            // closing thread starts.
            if (idleTimeInSeconds == 0)
            {
                idleTimer.Stop();
                StartClosing();
            }
        }

        /// <summary>
        /// Applied before showing, so a later ToastStyle assignment would change the close button
        /// again.
        /// </summary>
        public void Show(int duration, bool hideCloseButton)
        {
            Close_Button.Visibility =
              (hideCloseButton) ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;

            Show(duration);            
        }

        /// <summary>
        /// ResourceDictionary.Add throws on a key already present, so this can run only once per
        /// window; the parameterless constructor skips it.
        /// </summary>
        private void SetToastData(string title, string message, BitmapImage icon)
        {
            // The values are stored in this window's own resources,
            // so every toast can show different messages.
            this.Resources.Add("title", title);
            this.Resources.Add("message", message);
            this.Resources.Add("icon", icon);

            // ToastIcon is made visible only when an icon is given.
            if (icon != null)
            {
                ToastIcon.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Hides Window.ShowDialog and returns this class's own result, which is null when no
        /// button set it.
        /// </summary>
        public bool? ShowDialog()
        {
            base.ShowDialog();

            return DialogResult;
        }

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the two cancel styles record false. Close or Decline in the other styles leaves
            // the result as it was, null if nothing set it.
            if (ToastStyle == ToastWindowStyle.OkCancel || ToastStyle == ToastWindowStyle.AcceptCancel)
            {
                DialogResult = false;
            }

            Close();
        }

        private void Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A private property hiding Window.DialogResult, so setting it neither closes the window
        /// nor needs a modal one; the buttons call Close themselves.
        /// </summary>
        private bool? DialogResult
        {
            get
            {
                return dialogResult;
            }
            set
            {
                dialogResult = value;
            }
        }

        public enum ToastWindowStyle { Close, OkCancel, AcceptCancel, OpenClose, AnswerDecline, None }
        
        /// <summary>
        /// Runs on a worker thread, which sleeps again for the full duration while the pointer is
        /// over the toast, and ends once the toast has closed.
        /// </summary>
        private void CloseDurationThread(object duration)
        {
            int d = (int)duration;

            Thread.Sleep(d);
            // Closed meanwhile (a button), maybe with the pointer still over it: nothing to close.
            if (allowClosing)
            {
                return;
            }
            if (isMouseOver)
            {
                // Sleeps another full duration and checks again, so a close happens only at the
                // end of a period that finds the pointer off the toast.
                CloseDurationThread(duration);
            }
            else
            {
                // Close must run on the UI thread, so it is posted through the captured context
                // instead of being called here.
                context.Post(new SendOrPostCallback(
                  InvokeClose), null);
            }
        }

        private void InvokeClose(object nullable)
        {
            Close();
        }

        /// <summary>
        /// Every close request, from a button or the worker thread, lands here first. The first one
        /// is cancelled while the storyboard plays, and story_Completed then closes again.
        /// </summary>
        private void ToastWindowForm_Closing(object sender, CancelEventArgs e)
        {
            if (!allowClosing)
            {
                e.Cancel = true;

                // FindResource throws if the storyboard is missing from the window's resources.
                Storyboard story = (Storyboard)FindResource("ToastClosingStoryboard");
                
                story.Completed += new EventHandler(story_Completed);
                story.Begin();                
            }
        }

        private void story_Completed(object sender, EventArgs e)
        {
            // Must be set before Close so the Closing handler lets this second call through
            // instead of starting the animation again.
            allowClosing = true;
            Close();
        }

        private void ToastWindowForm_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            isMouseOver = true;
        }

        private void ToastWindowForm_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            isMouseOver = false;
        }
    }
}
