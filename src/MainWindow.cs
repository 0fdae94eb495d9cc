/*
 * Runs a borderless, resizable, optionally topmost WPF window that stacks one graph per probe
 * under an animated header, a settings panel and a drifting ambient veil. A background thread
 * calls each probe's Next about once a second and leaves the resulting array under a lock. A 1 s
 * dispatcher timer takes that array and pushes it into the graphs, while a 100 ms frame timer
 * handles smoothing, header auto-hide, menu hover timing, logo glow and veil drift. Window bounds
 * and options go to a small JSON file in the user's application data folder, and LoadCfg reads
 * them back at the end of construction. A Win32 message hook adds edge resizing and the Ctrl+Alt+P
 * hotkey, and SetWindowPos keeps the window topmost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace TaskManPerf {
/// <summary>
/// Every member runs on the dispatcher thread except PollLoop, which runs on its own thread, reads
/// _probes and hands its results over only through _pollLock.
/// </summary>
public class MainWindow : Window {
    /// <summary>
    /// Seconds without pointer movement before OnFrame slides the header away. OnFrame checks this
    /// only while the settings panel is closed and no mouse button is held.
    /// </summary>
    private const double HeaderIdleSeconds = 5.0;
    /// <summary>
    /// Height in px of the header band while it is hidden. It is also the top strip that
    /// PreviewMouseLeftButtonDown leaves alone while the header is hidden.
    /// </summary>
    private const double HeaderRest = 10.0;
    /// <summary>
    /// Seconds without pointer movement or window moves before OnTick sets the veil fade target to
    /// 1.
    /// </summary>
    private const double AmbientIdleSeconds = 20.0;

    // PERFMAN logo, 50x50 PNG.
    private const string LogoB64 = "iVBORw0KGgoAAAANSUhEUgAAADIAAAAyCAYAAAAeP4ixAAATgklEQVR4nL1aCXgV1dl+z8zcLfdmXwkhBBJDEsiOQBYQFBEFLIoLi1jb3wW0rdq/KrgUaNVSqVKXigp1xaKIVkBRq2xWLQiCIJE1LEmAhAQSbra7zMz7P2fuJUYf6o9g+z3PeeZmZs7M937L+33nTAR+LCEFAIF1ULBuHTBnhP7dW+QN+aT7KJASbEWq3oYksxnRUKCJSLTEmvioLl2csJ4lBH/I67VzBrCUKhLXyRdLxeXLzRAuilggPXAE/cxGDDBbkMfjJ3OqntvdC8frE3jiWATavEAgCAR1INID//Ar9kbt4GVeoBqzqGCOsJ51JiKNdHZivUgqHrLcLFL7cwsGBI6gzKhHhXmsoZi1BzPZeMTBI4eAumqg/iDY0gwEDAgtEtDcJtqPAIFWwNdq8NIbbPY7fr86eIkYSVKB+E8DCbteTo6o5fBgHSaYBxtGmtVf53D/bmDPl2DNXqC5CUI3TGguE+4kiNhMgeheApE9BUyfYO06wHso5EShAM2NhnjwFdUzuXSQN1XZhKWmimuE8Z8JLekJIcyYL9i7vRmLOl/4cCQ3fAR89Tl4vBFC8+iI6gURW6SItFQBZ7QCzalAcYTsJlSg7TC45w0g4AW0CMAMADF9ACWJXPsmfINLfwnw+h+iljiLhEZ6DWKObPVt0J97KFt8+IaBmAwiOVcRsX0VOGMBxSbvDVlaHqS15ZDn/S3g168AwVZAdYbSKtgGZI4HIpLJqheg/mFJR8yUzOzjbnHkTHPlh3lkHVSMEPqxzbzRWL0iW6xa5EfWMAcc8YD/OFhzENA7ADMYAnJKedUB2CIARwzQ0RD2hBOgCQTbgegMiJhsULMLYbp1c9Mad/vAzBsAPIzhkLn4owMxpUuMenM0N/zDFFHJGk7WAPqekHMVaXn123MkIKkwwkdFg9Ac4b91iKheQPYEC5hQNTCjXDFXL4N+8VU3jiYffV8gAMhI+H46Vn5QWM0RZi8y1jx8oBg1exTYHFLzkLU1F6DYAaFBKCoUVYWqqtBsGjS7HZrdCcXuBlQ7TJMwdcA0VBjO3jCOHYDRsBPGiRqY0RmK0tBgmDs29Vm/D5daANbiO9Y5F4+8YYE2mnZjCOsOxqLlmImYBAWmCQWEUGglnLS9ISuK5BpdhI7SlnK2ZgI2wGknnHYTThth4ycQ7SYM2OA/6US7EYFO6fc171AfOmo6gLcx/McMrcQQMRjHMYq7tkJVYCoKFcMkjIAAAkoIhUY4PCZSk0z0TtTRJ0lHRqKB9AQTqXEGEiINREeYcLsEHJoJmyqjRuK1wR+VgXa/gtrqZnXCrLU8UVV1YepJ9jsC7LUK7/dQ8ZkDGQFjFqk8+Ib3Yu7YCMN0K0aLABwC6ck6ivoEcX5WAMUZQeT01NEr3oA90gCc4bfIEJehLsFaPUD4t2UfOdqBZB8QkYo+JXGY9tE248F/fqq1D+1/A0rFTMxaq2EtNQyHcbr25cyAhKvsEyeYh5p9uWrdXp5frCmji1swstCP0r4BOBNNwMFQKPkEDK+Cw4dtONwEHG0GGloUNHmJE20qTnYIdPgF/LqAYQooCuHUdERG1SMuwY++aQH0SHUq6rK32FF7/dQ48u1mzbaRc8Ltm/ROFdidls8MSBU0zFprmrUYbWzfpUwd1KS//ISiWSYNCviOKdiy1Y4vqwW2HVCws07DgUYb6ltdaPO7AHoA1QNonm+IQTKXfISihtiMBhD0AX5vmJ7jFKWzHvrc23qe/NeoDepLu7doA/r+LaEQr9UJcbgLUDjcvh+IhXw2MUDILEDgAo4V2z7BZeMgtm5X8f4/7fhsl4ZtNS7UnowEzFjAmQREJgGeeCAxGoozAqpmCyWYVFZSrhmEOPVbEoVV8cOFU9Es5vMHTZhGAKKljubrq4BVH5QYBfklR0sH32f/lItdJZh/0iUOdG+XTg/gGstt1g2xZF77ZlwXfG/dr/HYr+w9EhRx2BsPiFQgqicQlwolMhaq3WkpyEAHKCu4rxnwtUAEvRB6GxDshBH0wQx0AgE/EAgAuh6uM2FVRBhMXAKEww3YowFnDASFydZmE+jUUFgI5bKrvY7Beb/vLBF/4iwq3wYi0c2GVS9kLfAc0sf4NjZMNzesucTcvkXD7n1AZAbozoBwx0DTBOBvhdnRCLYfAzsbAX8zEOwADX9ISdmmy2FKZRXA5YIrLgapKYnolZqEtJ7JSE2OR3R0JBx2O3RDR9PxZjzzwlto97ZCaAoo+VwWW7sVmkRri4G2ExD/O1+zXT5mjr9CzP52aIVcRM9BjvVtbJjZ/seXyrnxc6CpHcLTU0dqhcaAF2rr12B9A3RpcdmSGEGrACqyqisqKASE5oQnxo3UlAT0y0xH0YAsFPTPQm52H2Sk94DDYf/eqI6Pi8XMux6BlhgP3ZSMR8LfaaL5GGF3aigsgxIZFVBN1EjNte6eyJoCT80hPNX+9PKpXPEqcKLNhCeeUE2FJzZpONJsKW31KVJpOV1WcocDRntnKFll9dM0ZPfPxIUVpcjJzkBCQgx03cSRhibs3HsILSe9aDp+EidavPC2tqPTH4DR1gpNCES6ncjITENiahps0ZHQvS0G9ACg2VUkpakYNgZK0RC/UnbRSlee7RFvutgk9Q+F1tq1GkaM0O1ruTi46MkpeHW2D0m5NmiaCn9bKCysJJTKyxItLWRZAIqqwGhrx+CyYsyeeTMCAR13//Zx7K7aB9hltxsAOjuB6CjIKgpvO6B3AooTsIU8CH8HcMXNQE4OUNMEbPgcqPsMIsoN9B0AkdkfIqOvX+mXv0Xt1/sddwHePOEUu9mtNIQ80jjcarY1DWuM/iXXmiWXObFzi7xJhzNCwCbXE6qwipoZHjLiFQWmz4/efXth9fKn0dbhQ1tbO9asWICC8oloae2wlE/snYpNH72I6GgPmltasXdfDSbe9IB1XXScBC+aBN7+m9ByZVMHRL0XqPvINIZNUWx33vW2FoOlEbnY1KQo+4IkpN+t9n62lQ7madcanoOssL3re199YKUprvgdRe4EirhBFK48Uzj66SK6mCKpjCJhCG0pFYSSwwfmPsvOTh+j0y+g4ili9f5a3nbPPMI+gHAV8InnXqcU0zR5Si6fejeFlk1b7hUUy7zEhwbFU8cpxr1GxA80Ycuhbd5GXyEZ0z2LreouQXxHvkl2WfZJpU2ITwUwOqqZxf7qsWPN/ccvNGv357O+Lp4tjSq3fgpUV8mY7ZqalZGG+mPHcbLmMJa9/QxSrATvZVFsSl4Wrrt6tJWrpmlC1w3YbBomjLkAK5a8DeXOeUByJERdB7D9EMRXS+ByOUS/7D7G1t07tAO7Bk0E8Aw204aBIijXQ9/LEt08o2DWrC7E0k2pZHxUI8+PbOLP1Ec3tYmoIoqkctPyiJrLe373lGXtuMyL+OhfFlsW/3xLFdWIQqb2H0PDMKzr8nhqeL1tzCgYR0x5muJdH9U5DXRU/JZAGsf/dAabTzSbvXMvMTFrbSAtwEFduv1gkZOkG/ENKCm2JU3rRN7Vpogu1tXkcoqoUqbnj6PfH+DGL3Zw1IRfsOHYcQvM5i938k9PLaauh4CYYUC6rlvXv6raw4svnkpn3lVE5lQrFLOKfsK91TWUQbj9yx1GQvG11BZV7+9LJlnhH06BsxM5eQftsuI7v+L1yi0vUtiydJEylBIMnAWc+PN7v5UD3cUC8Z0hvXJK9u2u5rvvfsiVq9az+WRb1/mGxuMsPK8yKO7/iAknOLSr6zg3CVmjN+nUljTswXmXU0QWGCKpgmpyBeHMZ3r+WN54+4N8eN4i1tTVW57wBwKnBXLKM4b+DaBTIkH+8fGXGNN7hIFpL9O1ynj5Ap4+yc9OltLK8IQ6FqtPVXWK5EpDSyo34Spk5ZibufaTzbzz3scI9OJjC/5G6aDA9wDpDigYDFpDhqiUSZN+YWDKAjPhGO8PNZxW0yHOfWEVaiQDcU1M8+7EjdTbgcRUIeoPWg//9bSJGF5Rao2G4y14etEbuHPaJIsuJGOJcO09nch6dEoom04SuZnpptjZoale7JP7MdYODs6Usf69WFq4dvIq9cW6BjH2AQp3PrWEQYSSy8qxN1tW7PT5GAgEWXu4nvAU8ekX3rTO+3x+y+r/n2eMMBkEg7qZWTjGxAMfdqT4mBdGeI5hRSp5S2l3ruZM5aFPKHpcQOHICYrkCiqJZSweNplRqZV88tnXLKVleEh5eP6LBDK54r31XbEfDMoQ0rsU/u4Ihtls86ZtuiPnCmqvHtsmVLnwOhemOmUFUonawUHqC7WEp8AQ0UWGSK4MVXU1l3PmLeKbK9dQcffndf8zk/5gSBnpgam3PECgD6fd8RB37TnA7hIIBkPJ3g1IIBDKj1unzdAxeQFTajnV0sMqA2cPItQOhHdyHNv4pvjla6ZwD9AlUylJ5UT0QCZmX2JZeMeu/cwuGMOs/Mu4vWpvl8J3z3qCQDodSeW85mczuWLVenZ0dHZdl4Qtw1EC84VD8P4Zc4OY/BSTazjx3IB04+q4oxxkezfwoXLbS34ld7ypJQ22QMheS0uptLwy+5GFllLSG9Nu/z3tMcWc+9jzXcr+dfFyqjEDCZFDRJYws/gn/M39f+bGz7fRCIdTd3lx4eIAht5pRH/JB88eSHhSAel2fMFH1Lmf6erA66m5cwl3KRFRQcSXUSQOsQApcYMYnT6cNXVHw/YlV77/MRPTh7Kk/Gpu2b7LOiepObnvSMJdTMSeT2h5RMowFlRM4h2/eIBLXllmbvz4X8FVf18VzM8Zrit3rWTUXl4Tjo6zK4KeYxyq/r3jKzF5PuHKN6EU6vAMZXq/QZx6ZSHPH1RCNa7MSnatRyVh68/Jt/w2xFydPuvYfLKVE2+422K3e2c/YZ07WHuUJUOnUI0fQjWqiMpVDxGL9hI3PGdi+G+Ii2cQF95F3LOczg+48GoJ4AyLYJgNKDALIr4Y7rZYzA6uX387X56nona/HpkUow3LC+DKsjZk9zSwcJUbSz91wS93cMK1QVUU6K1t+OCdZzFqxGD4/X44HHKjGnhr5Rr8/Jb7kZaahGVLn8Lh+kaMvnw6ouNi0HysCcqIcdTumBVwp+F131FsVeTGSxo+b4oTn/ygj4ghHKH2o8cKb4J9Hd9T5nxEpcdQKvYBevaAwaxakknu68Hpk/IJVFKxwmoIRaIMsTKrRRGRJcwqvZJt7R1Wwp6q1lJavG0cctH1dDjzGBtVyMuu+RWXLl9NaP2peQaYyBhtqvM21scf4K1d5pc7i+dSO6SN3Xs4RV3WfNRyvZan26OKjXunF7Lj4958cmYe4S4nYsuoJX8DxgoxNY+33zc/RK+BEL3KY1NTM3OKxhHXPkrc/Roj+1/Jl19+k+lF44mYwbQnllLEDyaueYb2ZY37og7x2q7CcXZgKE4xVtpu9nRs5N+0Rz4h+o0nkBMsLhnI7a+fx38uzGJMj8GEp5xaStk3YCSbeYq57tMvuiq6lLFXTicunEHbv0htE4k/bGTBiOs55to7CFcRI3oM5YSxheb4svQgkscSd79Dx8dcHn+YOV0Rc1YSZi4527OHE7QVrftsNy0gHKUm1AJ97q8LWPVqJgsLBhLOCmopQ74VYpklV7C5xWuBeGzBEgI96PhrNbHaJN7qoFhNomgK03NGURZXkVBOT9IQzr87n+/OyzD6pGYbYvDNtD2/3+f5hDedSft+erfJ5SQpuJRqW7Z4s2e+Z6Ayfdp825+fN5XySnXGYwHjtscjOO/mdowa0gG9RbH2z+RSVvW4Uf3lLsya+xw2bfka9z38DC6/cjz8f5oBJaBD6eUCa46grz0AV3Q00NEJux1oa1GxfruCSwdDgdMFHNhtwGCn8GC75RG5aX1O0s0SkbUcbF/L9fY5q4jkMYxynRecfWueOXrkQCKq3CIB6RklYQjtPSqtHuzRv7xqeWbYyOuI/Ml0XDGDSLuEE2+4i+s+20o48qklV1CLHcKdi7N46bBcA1HDTfsLB32RdSz/cRrG07Qr1rf1XbzR/lZjDX72jJX4w0v76gNKBppKQiWVpLJQ5Y8fTFdKBesON1gtzIp31xAJlbTdt5LinhWM6f8Tbti4lSn9LyWUQfz5pBL+7qYsA44Kw7GgynDt5Lhz77P+PSDl1OImtY7xru2cqz2/uxVjH2JkcjG1iFxdJJaZMu4tFnMV8uIJv7Q88tyCV4ght1LbTGpfkBj/B946/V6WjrqJzoRi/u/k8ww1scK0Pf6VEb2LV//nQHwbUFe4JdTyPNdmLsQTW/xi/GzLE1abH3e+ofW8gBC5fHHpe5w/7xlixD20rdepvK9TLDzI9KLL2XfQJMYl9gnGDbiE4sm9Ps9ejv/vgPh2EbUAWZ8ejnKAfQMXqgu2ecVPn6DIHEPF1d9QHDnByN7DjbzicSZ+uYTKZ6RY7qPYSGLMfYaC5CCG/orilcb6mP284L8LorvIXqgbISQ3M8O5jfdrrx3+Wrl3OcVl9xK9L7FaeTH5MUO849XFPwxDPP65ISpvo3LTX2n7kKuTj7LPuYAQPyqg/hCnPoWVkrZ99aj0VeNyVh8ayf07+xn7dtoov5XYVAibA8qgodW2kYXzfP3Esxa3Lv3+L7f/XZGAvmNV+S9Q0X4WefZwun15+0u2xbUfuKo4PYuMCt8iznWr5/8A7DzYSXf4mSYAAAAASUVORK5CYII=";
    /// <summary>
    /// Shown in the window title and beside the title text.
    /// </summary>
    public const string Version = "4.13";
    // ---------------- Win32: topmost, global hotkey, borderless resize ----------------
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int vk);
    /// <summary>
    /// Used only by AssertTopmost to change the z-order without moving, resizing or activating the
    /// window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMon, ref MONITORINFO mi);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out MRECT r);

    /// <summary>
    /// Field order and types follow the Win32 MONITORINFO layout, so GetMonitorInfo can fill it.
    /// cbSize must hold the marshalled size before the call, which MaxFitH sets.
    /// </summary>
    private struct MONITORINFO {
        public int cbSize;
        public MRECT rcMonitor;
        public MRECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Matches the Win32 RECT layout. Values are physical pixels, not WPF device-independent units.
    /// </summary>
    private struct MRECT {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // TOP button: while on, HWND_TOPMOST is re-asserted every ~2 s with SWP_NOACTIVATE,
    // guarding against the shell re-ordering topmost windows of other processes.
    private const int WM_NCHITTEST = 0x0084;
    /// <summary>
    /// For this message, wParam carries the id passed to RegisterHotKey; 1 is the only id
    /// registered here.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const int MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_NOREPEAT = 0x4000, VK_P = 0x50;
    /// <summary>
    /// Win32 hit-test codes that WndProc returns for the 7 px edge band, so the borderless window
    /// can still be resized by its edges and corners.
    /// </summary>
    private const int HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
    /// <summary>
    /// AssertTopmost combines all three flags, so SetWindowPos changes only the z-order.
    /// </summary>
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    /// <summary>
    /// One tint per gradient stop in BuildAmbient. That loop reads indexes 0 to 4, so this array
    /// needs at least as many entries as its locs array.
    /// </summary>
    private static readonly Color[] AmbientTints = new Color[] {
        Color.FromRgb(0x61, 0xD6, 0xFF), Color.FromRgb(0xB4, 0x8C, 0xFF), Color.FromRgb(0x5C, 0xE1, 0xC0),
        Color.FromRgb(0xFF, 0xC9, 0x64), Color.FromRgb(0xFF, 0x8F, 0xA3) };
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(0x4C, 0xC2, 0xFF));
    private static readonly Brush GrayText = new SolidColorBrush(Color.FromRgb(0x8A, 0x91, 0x9B));
    private static readonly Brush EdgeBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x2E, 0x36));
    // Faded button focus styling: cyan-tinted light fill + near-black text, so the caption
    // glyph stays readable on hover.
    private static readonly Brush CaptionHoverBg = new SolidColorBrush(Color.FromRgb(0x74, 0xD6, 0xFF));
    private static readonly Brush CaptionHoverFg = new SolidColorBrush(Color.FromRgb(0x04, 0x12, 0x1C));
    private StackPanel _stack;
    /// <summary>
    /// Same order and count as _probes: OnTick pushes sample i into graph i, so the two lists must
    /// stay index-aligned.
    /// </summary>
    private List<PerfGraph> _graphs = new List<PerfGraph>();
    private List<IProbe> _probes;
    private DispatcherTimer _timer;
    private string _cfgFile;
    /// <summary>
    /// Starts at MinValue so the first SaveDebounced call passes the 400 ms throttle.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;
    private StackPanel _btnPanel;
    private DispatcherTimer _hideBtns;
    private bool _btnsVisible;
    private Border _pinBtn;
    private TextBlock _pinTxt;
    private Border _header;
    private StackPanel _ttl;
    private Grid _hdrLayer;
    private ScrollViewer _sv;
    private Border _winBg;
    private TranslateTransform _outerShift;
    private Border _menu;
    private StackPanel _menuRows;
    private TranslateTransform _menuShift;
    /// <summary>
    /// Seconds accumulated by OnFrame: _menuArm counts how long the pointer has rested on the
    /// title, and _menuSilent counts how long it has been away from both the title and the panel.
    /// </summary>
    private double _menuArm, _menuSilent;
    private bool _menuShown;
    private bool _menuSticky;   // settings opened by a click stay open until clicked closed
    private bool _menuSuppress; // no hover open after a double-click or a closing click until the pointer leaves the title
    private Image _ttlLogo;
    /// <summary>
    /// Flipped on each TinyMode call. It records only the last TinyMode action and is not read back
    /// from the graphs.
    /// </summary>
    private bool _tiny;
    /// <summary>
    /// Set while every graph is collapsed and the window has been narrowed to MinWidth. _pinnedW
    /// holds the width to restore afterwards.
    /// </summary>
    private bool _widthPinned;
    private double _pinnedW;
    /// <summary>
    /// True only while LoadCfg runs, so the handlers it triggers do not write the file back
    /// half-restored.
    /// </summary>
    private bool _loading;
    private Slider _bgSlider;
    private Border _whiteBtn;
    private TextBlock _whiteTxt;
    private bool _whiteBg;
    /// <summary>
    /// Background opacity in percent, from 0 to 100, kept in step with _bgSlider.
    /// </summary>
    private int _bgPct = 100;
    /// <summary>
    /// Either 1.0 or 1.5. FitLocal, SetChromeHeight and AnimateWindowChrome divide ActualHeight by
    /// it to work in unscaled layout units.
    /// </summary>
    private double _scale = 1.0;
    private Border _bigBtn;
    private TextBlock _bigTxt;
    private bool _big;
    private Border _smallBtn;
    private TextBlock _smallTxt;
    /// <summary>
    /// Cached lit state of the SMALL button. UpdateSmallLit repaints only when this changes.
    /// </summary>
    private bool _smallLit;
    private TranslateTransform _hdrShift;
    private bool _hdrShown = true;
    /// <summary>
    /// Set when a header show or hide starts, and cleared when the chrome translate finishes. While
    /// set, OnSizeChanged leaves MinHeight and the chrome height alone so it does not fight the
    /// running animations.
    /// </summary>
    private bool _hdrAnimating;
    /// <summary>
    /// Starts as NaN so the first comparison in the MouseMove handler is unequal. Later moves with
    /// an unchanged position are ignored.
    /// </summary>
    private Point _lastMp = new Point(double.NaN, double.NaN);
    private DrawingBrush _ambSweep, _ambGrain;
    private TranslateTransform _sweepTf, _grainTf;
    private bool _ambientOn;
    private DateTime _lastMove = DateTime.Now;
    /// <summary>
    /// _fade is the current veil opacity and eases toward _fadeTarget, which is 0 or 1. _t is the
    /// running time in seconds that drives the drift sine waves.
    /// </summary>
    private double _fade, _fadeTarget, _t;
    private DateTime _lastFrame = DateTime.Now;
    private DispatcherTimer _frame;
    /// <summary>
    /// Collects frame time so the drift transforms update only after 0.1 s has built up.
    /// </summary>
    private double _veilAcc;
    private DropShadowEffect _logoGlow;
    /// <summary>
    /// Eased glow opacity. OnFrame moves it 10% of the way to its target on each frame.
    /// </summary>
    private double _logoPulse = 0.55;
    /// <summary>
    /// Pending two-second delay before the header reappears. Stopping it while a mouse button is
    /// held keeps a drag from bringing the header back.
    /// </summary>
    private DispatcherTimer _hdrDelay;
    private Thread _poll;
    /// <summary>
    /// Volatile so the poll thread sees the false that Closing writes without needing the lock.
    /// </summary>
    private volatile bool _polling = true;
    private readonly object _pollLock = new object();
    /// <summary>
    /// The latest probe results, and whether the UI thread has taken them yet. Both are read and
    /// written only while holding _pollLock.
    /// </summary>
    private Sample[] _pollPkg;
    private bool _pollFresh;

    /// <summary>
    /// Builds the two veil brushes that the header layer and every graph share. The sweep is a
    /// horizontal gradient, transparent at both ends, with five tinted stops at alpha 13. It fills
    /// a 2x2 square offset by -0.5, and its own translate moves the colours. The grain is a 48x48
    /// tile of diagonal lines and specks.
    /// </summary>
    private void BuildAmbient() {
        LinearGradientBrush sb = new LinearGradientBrush();
        sb.StartPoint = new Point(0, 0); sb.EndPoint = new Point(1, 0);
        sb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0));
        double[] locs = new double[] { 0.14, 0.29, 0.44, 0.59, 0.74 };
        for (int i = 0; i < locs.Length; i++) sb.GradientStops.Add(new GradientStop(Color.FromArgb(13, AmbientTints[i].R, AmbientTints[i].G, AmbientTints[i].B), locs[i]));
        sb.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
        _sweepTf = new TranslateTransform();
        sb.Transform = _sweepTf;
        _ambSweep = new DrawingBrush(new GeometryDrawing(sb, null, new RectangleGeometry(new Rect(-0.5, -0.5, 2, 2)))) {
            Stretch = Stretch.Fill, Opacity = 0 };
        GeometryGroup lines = new GeometryGroup();
        // Lines of slope +1 (y = x - c), clipped to the 48x48 tile. Take c = -16: dmin is 16 and
        // dmax is 48, giving a line from (0,16) to (32,48). At c = ±48, dmin equals dmax, so no
        // line is added.
        for (double c = -48; c <= 48; c += 8) {
            double dmin = Math.Max(0, -c), dmax = Math.Min(48, 48 - c);
            if (dmax > dmin) lines.Children.Add(new LineGeometry(new Point(c + dmin, dmin), new Point(c + dmax, dmax)));
        }
        // The crossing lines x + y = c. For c = 16 this gives (16,0) to (0,16); for c = 64, dmin
        // is 16 and dmax is 48, giving (48,16) to (16,48). Together with the previous loop they
        // form a diamond mesh that lines up across tiles.
        for (double c = 0; c <= 96; c += 8) {
            double dmin = Math.Max(0, c - 48), dmax = Math.Min(48, c);
            if (dmax > dmin) lines.Children.Add(new LineGeometry(new Point(c - dmin, dmin), new Point(c - dmax, dmax)));
        }
        lines.Freeze();
        GeometryGroup specks = new GeometryGroup();
        // Sixteen specks placed by fixed integer multipliers reduced modulo 9973, so the pattern
        // is the same on every run. x and y fall in [0,1) and map to 3 to 45 px inside the tile.
        // The radius runs from 0.45 up to just under 0.80.
        for (int i = 0; i < 16; i++) {
            double x = (i * 2654435761L % 9973) / 9973.0, y = (i * 40503L % 9973) / 9973.0;
            double r = 0.45 + 0.35 * ((i * 7919L % 1000) / 1000.0);
            specks.Children.Add(new EllipseGeometry(new Point(3 + x * 42, 3 + y * 42), r, r));
        }
        specks.Freeze();
        // Pens, brushes and drawings are frozen so WPF can render and share them without change
        // tracking.
        Pen gp = new Pen(new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)), 0.9);
        gp.Freeze();
        SolidColorBrush sp = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255));
        sp.Freeze();
        DrawingGroup dg = new DrawingGroup();
        dg.Children.Add(new GeometryDrawing(null, gp, lines));
        dg.Children.Add(new GeometryDrawing(sp, null, specks));
        dg.Freeze();
        _grainTf = new TranslateTransform();
        // Absolute 48 px tiles repeat across any area the brush covers. That lets the grain
        // transform drift without end and still fill the whole area.
        _ambGrain = new DrawingBrush(dg) {
            Viewport = new Rect(0, 0, 48, 48), ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None, TileMode = TileMode.Tile, Transform = _grainTf, Opacity = 0.0 };
    }

    /// <summary>
    /// Builds the whole visual tree in code, wires the input handlers, builds probes and graphs,
    /// starts both timers and the poll thread, and finally restores the saved configuration.
    /// </summary>
    public MainWindow() {
        Title = "PERFMAN " + Version;
        Icon = MakeLogo();
        Width = 400; MinWidth = 250; MinHeight = 240;
        Topmost = true;
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        ResizeMode = ResizeMode.CanResize;
        Background = Brushes.Transparent; Foreground = Brushes.White;
        // Starts at 94% of the work-area height, capped at 940 px, with 860 as the fallback if the
        // work area cannot be read. FitToContent later replaces this with the content height.
        try { Height = Math.Min(940, SystemParameters.WorkArea.Height * 0.94); } catch { Height = 860; }
        WindowStartupLocation = WindowStartupLocation.Manual;
        BuildAmbient();

        // CreateDirectory does nothing when the folder already exists, so this is safe on every
        // start.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskManPerf");
        Directory.CreateDirectory(dir);
        _cfgFile = Path.Combine(dir, "window.json");

        LinearGradientBrush bg = new LinearGradientBrush();
        bg.StartPoint = new Point(0, 0); bg.EndPoint = new Point(0, 1);
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x1B, 0x1E, 0x23), 0));
        bg.GradientStops.Add(new GradientStop(Color.FromRgb(0x10, 0x12, 0x15), 1));
        bg.Freeze();

        // Top alignment lets SetChromeHeight make the visible background shorter than the window,
        // trimming it from the bottom, while the header is hidden.
        _winBg = new Border { CornerRadius = new CornerRadius(10), Background = bg, BorderBrush = EdgeBrush, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top };
        _outerShift = new TranslateTransform();
        _winBg.RenderTransform = _outerShift;
        Grid rootGrid = new Grid();
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 42 is the shown header height. AnimateHeaderBand moves between this and HeaderRest, and
        // FitLocal counts the same 42.
        _header = new Border { Height = 42, Background = Brushes.Transparent };
        DockPanel hdr = new DockPanel { LastChildFill = true };

        _btnPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        // Minimise and close caption buttons. MakeBtn fires them on mouse-down.
        _btnPanel.Children.Add(MakeBtn("–", () => WindowState = WindowState.Minimized));
        Border cb = MakeBtn("×", () => Close()); cb.Margin = new Thickness(0, 0, 3, 0);
        _btnPanel.Children.Add(cb);
        DockPanel.SetDock(_btnPanel, Dock.Right);
        hdr.Children.Add(_btnPanel);

        // The title area. One click opens or closes settings, a double-click collapses graphs (or
        // toggles TinyMode on the logo), and a press that moves drags the window.
        Border drag = new Border { Background = Brushes.Transparent };
        // A single press that neither moves nor becomes a double-click within 550 ms starts
        // DragMove when the timer fires. DragMove throws when the left button is already up, and
        // the catch absorbs that.
        DispatcherTimer dblTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(550) };
        // These locals are captured and shared by the title and header handlers. moved marks a
        // press that turned into a drag, and dblGesture marks the second press of a double-click,
        // so the matching mouse-up does nothing.
        bool moved = false;
        bool dblGesture = false;
        bool clickOpened = false;   // left-click already opened the settings: the mouse-up's click completes that open
        dblTimer.Tick += delegate { dblTimer.Stop(); if (!moved) { try { DragMove(); } catch { } } };
        // On a first press, the flags reset and the drag timer restarts. On a second press, the
        // logo's window rectangle decides between TinyMode and ToggleAll.
        drag.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
            if (e.ClickCount >= 2) {
                // Second press of a double-click: the first press's mouse-up may already have
                // opened the settings, so a double-click closes them again and suppresses the
                // hover arm.
                dblTimer.Stop(); dblGesture = true;
                _menuSuppress = true;
                Rect lr = _ttlLogo != null ? RectOf(_ttlLogo) : Rect.Empty;
                if (!lr.IsEmpty && lr.Contains(e.GetPosition(this))) TinyMode(); else ToggleAll();
                HideMenu();
                clickOpened = false;
            } else { dblGesture = false; moved = false; dblTimer.Stop(); dblTimer.Start(); }
        };
        // Opening from a click sets _menuSticky, so OnFrame's away timer does not close the panel.
        // clickOpened records whether ShowMenu really opened it, which it does not while the
        // header is hidden.
        drag.MouseLeftButtonUp += delegate {
            // A click either OPENS the settings or, if they are already open, closes them.
            // Moves and double-clicks never do either.
            if (moved || dblGesture) { dblGesture = false; return; }
            if (_menuShown) { HideMenu(); clickOpened = false; _menuSuppress = true; return; }
            _menuSticky = true;
            ShowMenu(true);
            clickOpened = _menuShown;
        };
        // The first move with the button held cancels the pending timer and drags at once. moved
        // stays true, so the following mouse-up neither opens nor closes the settings.
        drag.PreviewMouseMove += delegate(object s, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed && !moved) { moved = true; dblTimer.Stop(); try { DragMove(); } catch { } }
        };
        // Second drag surface in the header. A double-click here toggles the graphs but never
        // touches the settings panel.
        Border headerDrag = new Border { Background = Brushes.Transparent };
        headerDrag.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
            if (e.ClickCount >= 2) { dblTimer.Stop(); ToggleAll(); }
            else { moved = false; dblTimer.Stop(); dblTimer.Start(); }
        };
        headerDrag.PreviewMouseMove += delegate(object s, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed && !moved) { moved = true; dblTimer.Stop(); try { DragMove(); } catch { } }
        };
        hdr.Children.Add(headerDrag);
        // A press on blank window area below the header drags the window; graphs, the open
        // settings panel and the visible scroll bar keep their own clicks.
        PreviewMouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
            try {
                Point pt = e.GetPosition(this);
                if (pt.Y < (_hdrShown ? _header.ActualHeight : HeaderRest)) return;
                if (_menuShown && _menu.IsMouseOver) return;
                for (int i = 0; i < _graphs.Count; i++) if (_graphs[i].IsMouseOver) return;
                if (_sv != null && _sv.ComputedVerticalScrollBarVisibility == Visibility.Visible && pt.X > ActualWidth - 13) return;
                DragMove();
            } catch { }
        };
        // Catches header presses that land on neither drag border nor the visible buttons, such as
        // the gaps between them, and drags the window.
        _header.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
            if (_btnPanel != null && _btnPanel.IsHitTestVisible) {
                Point bp = e.GetPosition(_btnPanel);
                if (bp.X >= 0 && bp.Y >= 0 && bp.X <= _btnPanel.ActualWidth && bp.Y <= _btnPanel.ActualHeight) return;
            }
            if (drag.IsMouseOver || headerDrag.IsMouseOver) return;
            try { DragMove(); } catch { }
        };
        // RectOf(_ttl) is the only hover target that can arm the settings panel in OnFrame. Moving
        // into the top strip or the corners does not count.
        _ttl = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        System.Windows.Media.Imaging.BitmapImage logoSrc = MakeLogo();
        if (logoSrc != null) {
            // Not hit-testable, so presses fall through to the drag border. The double-click
            // handler finds the logo by its rectangle instead.
            Image logo = new Image { Source = logoSrc, Height = 17.25, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0), IsHitTestVisible = false };
            _ttlLogo = logo;
            // OnFrame sets this effect's opacity each frame from the graphs' average activity.
            _logoGlow = new DropShadowEffect { Color = Color.FromRgb(0x4C, 0xC2, 0xFF), BlurRadius = 11, ShadowDepth = 0, Opacity = 0.55 };
            logo.Effect = _logoGlow;
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
            _ttl.Children.Add(logo);
        }
        _ttl.Children.Add(new TextBlock { Text = "PERFMAN", Foreground = Accent, FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        _ttl.Children.Add(new TextBlock { Text = "  " + Version, Foreground = GrayText, FontSize = 12, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        drag.Child = _ttl;
        hdr.Children.Add(drag);
        // The caption buttons start invisible and unclickable. Entering the window fades them in,
        // and ShowBtns restores hit-testing once the fade completes.
        _btnPanel.Opacity = 0;
        SetBtnsHit(false);
        // One-shot timer: one second after the pointer leaves the window, the buttons fade out.
        // Re-entering stops it.
        _hideBtns = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _hideBtns.Tick += delegate { _hideBtns.Stop(); FadeBtns(0.0); };
        MouseEnter += delegate { _lastMove = DateTime.Now; ShowHeader(); ShowBtns(); };
        MouseLeave += delegate { _hideBtns.Stop(); _hideBtns.Start(); };
        MouseLeftButtonUp += delegate { if (_hdrDelay != null) _hdrDelay.Stop(); };
        // Registered with handledEventsToo, so moves still count as activity when a child has
        // already handled them. The position check drops MouseMove events that repeat the same
        // point.
        AddHandler(MouseMoveEvent, new MouseEventHandler(delegate(object s, MouseEventArgs e) {
            Point mp = e.GetPosition(this);
            if (mp == _lastMp) return;
            _lastMp = mp; _lastMove = DateTime.Now;
            ShowHeader();
        }), true);
        PreviewMouseDown += delegate { _lastMove = DateTime.Now; ShowHeader(); };

        // Header-only layer: the ambient veil, the header text column and the buttons all fade
        // and translate as ONE unit in both directions.
        _hdrLayer = new Grid();
        _hdrShift = new TranslateTransform();
        _hdrLayer.RenderTransform = _hdrShift;
        // Both veil borders sit behind the header content and are not hit-testable, so they never
        // take presses.
        _hdrLayer.Children.Add(new Border { Background = _ambSweep, CornerRadius = new CornerRadius(10, 10, 0, 0), IsHitTestVisible = false });
        _hdrLayer.Children.Add(new Border { Background = _ambGrain, CornerRadius = new CornerRadius(10, 10, 0, 0), IsHitTestVisible = false });
        _hdrLayer.Children.Add(hdr);
        _header.Child = _hdrLayer;
        Grid.SetRow(_header, 0);
        rootGrid.Children.Add(_header);

        // Horizontal scrolling is disabled so the graphs stretch to the window width.
        // AnimateHeaderBand briefly hides the vertical bar while the band changes height.
        _sv = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = Brushes.Transparent,
            Padding = new Thickness(6, 0, 6, 4), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(_sv, 1);
        _stack = new StackPanel();
        _sv.Content = _stack;
        rootGrid.Children.Add(_sv);

        _menuRows = new StackPanel();
        _menuRows.Children.Add(new TextBlock { Text = "OPTIONS", FontSize = 9, Foreground = GrayText, Margin = new Thickness(0, 0, 0, 7) });
        DockPanel pinRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 10) };
        TextBlock plbl = new TextBlock { Text = "Always on top", Foreground = GrayText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(plbl, Dock.Left);
        pinRow.Children.Add(plbl);
        _pinTxt = new TextBlock { Text = "TOP", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = GrayText,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _pinBtn = new Border { Width = 46, Height = 22, CornerRadius = new CornerRadius(3),
            BorderBrush = EdgeBrush, BorderThickness = new Thickness(1), Background = Brushes.Transparent,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = DarkTip("Keep PERFMAN above all other windows"),
            Child = _pinTxt };
        // Toggles topmost, repaints, saves, and re-asserts the z-order at once instead of waiting
        // for OnTick's two-second cycle.
        _pinBtn.MouseLeftButtonDown += delegate { Topmost = !Topmost; PaintPin(); SaveDebounced(); AssertTopmost(); };
        // The hover fill applies only while TOP is off, so it does not cover the lit style.
        // MouseLeave repaints through PaintPin either way.
        _pinBtn.MouseEnter += delegate { if (!Topmost) _pinBtn.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); };
        _pinBtn.MouseLeave += delegate { PaintPin(); };
        DockPanel.SetDock(_pinBtn, Dock.Right);
        pinRow.Children.Add(_pinBtn);
        _menuRows.Children.Add(pinRow);
        PaintPin();

        // Background visibility: 0% = invisible, 100% = fully opaque. A slider drives the
        // alpha of the window background gradient ONLY - the ambient veil lives on the
        // header layer, so it is deliberately unaffected here.
        DockPanel bgRow = new DockPanel { LastChildFill = false };
        TextBlock bgLbl = new TextBlock { Text = "Background Window", Foreground = GrayText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(bgLbl, Dock.Left);
        bgRow.Children.Add(bgLbl);
        _bgSlider = new Slider { Minimum = 0, Maximum = 100, Value = 100, Width = 96, VerticalAlignment = VerticalAlignment.Center, ToolTip = DarkTip("Window background visibility 0-100%") };
        // Also fires when code sets Value, from LoadCfg or EnsureWhiteVisible. During LoadCfg,
        // _loading stops the save.
        _bgSlider.ValueChanged += delegate { _bgPct = (int)Math.Round(_bgSlider.Value); ApplyBg(); _lastMove = DateTime.Now; SaveDebounced(); };
        DockPanel.SetDock(_bgSlider, Dock.Right);
        bgRow.Children.Add(_bgSlider);
        _menuRows.Children.Add(bgRow);

        DockPanel whRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 8, 0, 0) };
        TextBlock whLbl = new TextBlock { Text = "White", Foreground = GrayText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(whLbl, Dock.Left);
        whRow.Children.Add(whLbl);
        _whiteTxt = new TextBlock { Text = "WHITE", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = GrayText, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _whiteBtn = new Border { Width = 46, Height = 22, CornerRadius = new CornerRadius(3), BorderBrush = EdgeBrush, BorderThickness = new Thickness(1),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = DarkTip("White window background behind the graphs"),
            Child = _whiteTxt };
        // Order matters: EnsureWhiteVisible may set the slider to 100, whose handler redraws and
        // saves first. The final ApplyBg then draws with the new white colours.
        _whiteBtn.MouseLeftButtonDown += delegate { _whiteBg = !_whiteBg; EnsureWhiteVisible(); PaintWhite(); ApplyBg(); _lastMove = DateTime.Now; SaveDebounced(); };
        _whiteBtn.MouseEnter += delegate { if (!_whiteBg) _whiteBtn.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); };
        _whiteBtn.MouseLeave += delegate { if (!_whiteBg) _whiteBtn.Background = Brushes.Transparent; };
        DockPanel.SetDock(_whiteBtn, Dock.Right);
        whRow.Children.Add(_whiteBtn);
        _menuRows.Children.Add(whRow);

        DockPanel szRow = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 8, 0, 0) };
        TextBlock szLbl = new TextBlock { Text = "View", Foreground = GrayText, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(szLbl, Dock.Left);
        szRow.Children.Add(szLbl);
        _bigTxt = new TextBlock { Text = "1.5X", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = GrayText, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _bigBtn = new Border { Width = 46, Height = 22, CornerRadius = new CornerRadius(3), BorderBrush = EdgeBrush, BorderThickness = new Thickness(1),
            Background = Brushes.Transparent, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, ToolTip = DarkTip("Make everything 50% larger"), Child = _bigTxt };
        // ApplyScale does the save; PaintBig only restyles the button.
        _bigBtn.MouseLeftButtonDown += delegate { _big = !_big; PaintBig(); ApplyScale(); _lastMove = DateTime.Now; };
        _bigBtn.MouseEnter += delegate { if (!_big) _bigBtn.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); };
        _bigBtn.MouseLeave += delegate { if (!_big) _bigBtn.Background = Brushes.Transparent; };
        DockPanel.SetDock(_bigBtn, Dock.Right);
        szRow.Children.Add(_bigBtn);
        _smallTxt = new TextBlock { Text = "SMALL", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = GrayText,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _smallBtn = new Border { Width = 46, Height = 22, CornerRadius = new CornerRadius(3),
            BorderBrush = EdgeBrush, BorderThickness = new Thickness(1), Background = Brushes.Transparent,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            ToolTip = DarkTip("Small view - collapse all graphs to bars"), Child = _smallTxt };
        // Works on the actual collapse state through ToggleAll, then relights SMALL, which is lit
        // only when every graph is collapsed.
        _smallBtn.MouseLeftButtonDown += delegate { ToggleAll(); UpdateSmallLit(); _lastMove = DateTime.Now; };
        _smallBtn.MouseEnter += delegate { if (!_smallLit) _smallBtn.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); };
        _smallBtn.MouseLeave += delegate { if (!_smallLit) _smallBtn.Background = Brushes.Transparent; };
        DockPanel.SetDock(_smallBtn, Dock.Right);
        szRow.Children.Add(_smallBtn);
        _menuRows.Children.Add(szRow);

        // Text only. The hotkey itself is registered in OnSourceInitialized.
        _menuRows.Children.Add(new TextBlock { Text = "Ctrl+Alt+P  hide / show", FontSize = 8.5, Foreground = GrayText,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 1, 0) });

        Border clBtn = new Border { Height = 24, CornerRadius = new CornerRadius(3), BorderBrush = EdgeBrush,
            BorderThickness = new Thickness(1), Background = Brushes.Transparent, Cursor = Cursors.Hand,
            Margin = new Thickness(0, 8, 0, 0), ToolTip = DarkTip("Close PERFMAN"),
            Child = new TextBlock { Text = "Close", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = GrayText,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center } };
        // Marking the press handled keeps it from bubbling to the panel's own handler, which would
        // otherwise start a window drag.
        clBtn.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; Close(); };
        clBtn.MouseEnter += delegate { clBtn.Background = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)); };
        clBtn.MouseLeave += delegate { clBtn.Background = Brushes.Transparent; };
        _menuRows.Children.Add(clBtn);

        LinearGradientBrush menuBg = new LinearGradientBrush();
        menuBg.StartPoint = new Point(0, 0); menuBg.EndPoint = new Point(0, 1);
        menuBg.GradientStops.Add(new GradientStop(Color.FromRgb(0x1D, 0x21, 0x27), 0));
        menuBg.GradientStops.Add(new GradientStop(Color.FromRgb(0x12, 0x15, 0x19), 1));
        menuBg.Freeze();
        // Starts 6 px up, so ShowMenu's animation to 0 makes the panel drop into place.
        _menuShift = new TranslateTransform(0, -6);
        // Starts collapsed and transparent. Placed in grid row 1 with top alignment, it overlays
        // the top of the graph list just below the header.
        _menu = new Border { Visibility = Visibility.Collapsed, Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 6, 0, 0), Padding = new Thickness(11, 9, 11, 10),
            CornerRadius = new CornerRadius(8), Background = menuBg, BorderBrush = EdgeBrush, BorderThickness = new Thickness(1),
            RenderTransform = _menuShift,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 16, ShadowDepth = 2, Opacity = 0.55 } };
        _menu.Child = _menuRows;
        // Every click inside the settings panel either lands on an interactive control (those
        // handle themselves and never bubble here) or on blank panel area - which drags the
        // WINDOW instead of sitting inert, so the panel doubles as a drag handle. The new
        // position is persisted through SaveDebounced.
        _menu.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
            // Walks up from the clicked element to the panel and returns early for the slider, its
            // thumb and the toggle buttons. Visual and Visual3D nodes use the visual tree; other
            // nodes, such as text runs, use the logical tree, because VisualTreeHelper.GetParent
            // accepts only visuals.
            for (DependencyObject o = e.OriginalSource as DependencyObject; o != null && o != _menu; o = o is Visual || o is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
                if (o is Slider || o is System.Windows.Controls.Primitives.Thumb || o == _pinBtn || o == _whiteBtn || o == _bigBtn || o == _smallBtn) return;
            try { DragMove(); } catch { }
        };
        Grid.SetRow(_menu, 1);
        rootGrid.Children.Add(_menu);

        _winBg.Child = rootGrid;
        Content = _winBg;
        // Probes must exist before the graphs are created and before the poll thread starts, since
        // PollLoop reads _probes.
        BuildProbes();
        TopProc.Start();
        foreach (IProbe p in _probes) {
            // A probe whose Prime throws still gets a graph. Its samples then come from PollLoop's
            // fallback on failure.
            try { p.Prime(); } catch { }
            // Each graph gets a callback that refits the window height and syncs the all-collapsed
            // width, plus the two shared veil brushes.
            _graphs.Add(new PerfGraph(p.Title, p.Glyph, p.Accent, delegate { FitToContent(); SyncCollapsedWidth(); }, _ambSweep, _ambGrain, p.Info));
            _stack.Children.Add(_graphs[_graphs.Count - 1]);
        }
        // Samples arrive from the poll thread; this timer only moves them into the graphs on the
        // UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
        // Started after every probe has a graph, so the packets PollLoop builds match _graphs
        // index for index.
        StartPolling();

        // Runs before SizeChanged and LocationChanged are hooked, so restoring the bounds does not
        // trigger those handlers. _loading covers the saves started by the settings controls.
        LoadCfg();
        SizeChanged += OnSizeChanged;
        LocationChanged += OnLocationChanged;
        // The 100 ms frame timer drives smoothing, hover logic, glow and veil drift. See OnFrame.
        _frame = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _frame.Tick += OnFrame;
        _frame.Start();
        // Clears the flag the poll loop checks and calls SaveCfg directly, so the final state is
        // written even inside the 400 ms throttle.
        Closing += delegate { _polling = false; SaveCfg(); };
        // The window handle exists only from SourceInitialized on, so the message hook and the
        // hotkey registration wait for it.
        SourceInitialized += OnSourceInitialized;
        PreviewKeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); };
        // FitToContent is queued at ApplicationIdle, so the height is computed after the first
        // layout pass.
        FitToContent();
    }

    /// <summary>
    /// Round 24 px caption button. It acts on mouse-down, and its glyph is not hit-testable, so the
    /// whole circle takes the press.
    /// </summary>
    private Border MakeBtn(string glyph, Action onClick) {
        TextBlock txt = new TextBlock { Text = glyph, FontSize = 12.5, Foreground = GrayText, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        Border b = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Brushes.Transparent, Margin = new Thickness(2, 0, 0, 0), Cursor = Cursors.Hand, Child = txt };
        b.MouseLeftButtonDown += delegate { onClick(); };
        b.MouseEnter += delegate { b.Background = CaptionHoverBg; txt.Foreground = CaptionHoverFg; };
        b.MouseLeave += delegate { b.Background = Brushes.Transparent; txt.Foreground = GrayText; };
        return b;
    }

    /// <summary>
    /// Lit style (accent border, faint accent fill, accent text) while Topmost is on; plain gray
    /// otherwise.
    /// </summary>
    private void PaintPin() {
        if (_pinBtn == null) return;
        _pinBtn.BorderBrush = Topmost ? Accent : EdgeBrush;
        _pinBtn.Background = Topmost ? new SolidColorBrush(Color.FromArgb(30, 0x4C, 0xC2, 0xFF)) : Brushes.Transparent;
        if (_pinTxt != null) _pinTxt.Foreground = Topmost ? Accent : GrayText;
    }

    /// <summary>
    /// The HWND_TOPMOST value that SetWindowPos accepts as its insert-after handle.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new IntPtr(-1);

    private int _topAcc;   // shared 1 Hz assert counter (dispatcher thread only)

    /// <summary>
    /// Switches the panel and each child together, so an invisible button cannot take a click.
    /// </summary>
    private void SetBtnsHit(bool on) {
        if (_btnPanel == null) return;
        _btnPanel.IsHitTestVisible = on;
        foreach (UIElement b in _btnPanel.Children) b.IsHitTestVisible = on;
    }

    /// <summary>
    /// Cancels a pending hide. Clicks are allowed again only when the 120 ms fade-in finishes and
    /// nothing has hidden the buttons in the meantime.
    /// </summary>
    private void ShowBtns() {
        _hideBtns.Stop();
        if (_btnsVisible) return;
        _btnsVisible = true;
        DoubleAnimation a = new DoubleAnimation(1, TimeSpan.FromMilliseconds(120));
        a.Completed += delegate { if (_btnsVisible) SetBtnsHit(true); };
        _btnPanel.BeginAnimation(UIElement.OpacityProperty, a);
    }

    private void FadeBtns(double to) {
        // A fade to 0 marks the buttons hidden at once, so a ShowBtns during the fade restarts them.
        if (to == 0.0) _btnsVisible = false;
        // 300 ms fade. Without a From value it starts at the current opacity, so a fade during a
        // fade-in has no jump.
        DoubleAnimation a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(300));
        a.Completed += delegate {
            // The buttons only stop taking clicks when a fade to 0 finishes and no ShowBtns came
            // in meanwhile, so they never swallow clicks while invisible.
            if (to == 0.0 && !_btnsVisible) SetBtnsHit(false);
        };
        _btnPanel.BeginAnimation(UIElement.OpacityProperty, a);
    }

    /// <summary>
    /// Closes the settings first, since they belong to the header. _hdrAnimating is set before any
    /// height change, so OnSizeChanged leaves the chrome to the animations.
    /// </summary>
    private void HideHeader() {
        if (!_hdrShown) return;
        _hdrShown = false;
        try {
            HideMenu();
            // The header layer (ambient veil, text column and buttons alike) is ONE unit:
            // fade it out (240 ms) while it slips down (320 ms).
            _hdrAnimating = true;
            _hdrLayer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
            _hdrShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(0, 9, TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } });
            // Band and window chrome animate with the SAME easing, started together, so the
            // rounded corners never visibly gap from the background.
            AnimateHeaderBand(HeaderRest);
            AnimateWindowChrome(false);
        } catch { }
    }

    /// <summary>
    /// Debounced show. It does nothing while a button is held or a delay is already pending.
    /// Otherwise the header returns two seconds later, if the button is still released. Example: a
    /// move at t = 0 shows the header at t = 2 s, and later moves before then do not restart the
    /// wait.
    /// </summary>
    private void ShowHeader() {
        if (_hdrShown) return;
        if (System.Windows.Input.Mouse.LeftButton != MouseButtonState.Released) return;
        if (_hdrDelay != null && _hdrDelay.IsEnabled) return;
        // A new timer is created only when no delay is running, so at most one tick is pending.
        _hdrDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _hdrDelay.Tick += delegate {
            _hdrDelay.Stop();
            if (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Released) ShowHeaderNow();
        };
        _hdrDelay.Start();
    }
    /// <summary>
    /// Immediate show, used by the hotkey and when the delay expires. The opacity and translate
    /// animations state their start values, so they begin from the hidden pose.
    /// </summary>
    private void ShowHeaderNow() {
        if (_hdrShown) return;
        _hdrShown = true;
        _hdrAnimating = true;
        // Ambient layer and text column fade up TOGETHER as one unit (280 ms).
        _hdrLayer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // The header slides back up into place (360 ms).
        _hdrShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(9, 0, TimeSpan.FromMilliseconds(360)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        // Band and window chrome grow in together, same easing, both directions.
        AnimateHeaderBand(42);
        AnimateWindowChrome(true);
    }

    /// <summary>
    /// The vertical scroll bar is hidden during the 360 ms resize, so the changing viewport does
    /// not make it flicker. On completion the animation is released and the final value set
    /// directly, so later code can change Height. The header takes clicks only at full height.
    /// </summary>
    private void AnimateHeaderBand(double to) {
        if (_sv != null) _sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        DoubleAnimation a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(360)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        a.Completed += delegate {
            _header.BeginAnimation(FrameworkElement.HeightProperty, null);
            _header.Height = to;
            _hdrLayer.IsHitTestVisible = to > HeaderRest;
            // Runs at Background priority, after layout. The bar comes back only if the header has
            // really reached this target; a newer animation heading elsewhere keeps it hidden.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate {
                if (_sv != null && Math.Abs(_header.ActualHeight - to) < 0.5) _sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }));
        };
        _header.BeginAnimation(FrameworkElement.HeightProperty, a);
    }

    // Window chrome (the background + its rounded border) follows the header band's
    // animation EXACTLY - same easing, same timeline, started in the same places -
    // so the rounding never disappears on one side while the band is still animating.
    private void AnimateWindowChrome(bool shown) {
        // The start height and gap match SetChromeHeight's (window height, less 32 px while the
        // header is hidden), so the animation and the settled height end on the same value.
        double y1 = ActualHeight > 0 ? ActualHeight / _scale : FitLocal(), gap = 32.0;
        // Example at scale 1 with ActualHeight 600: hiding animates the chrome to 568 px and
        // shifts it 32 px down; showing animates it to 600 px with no shift. The height never goes
        // below 21 px.
        double to = shown ? y1 : Math.Max(21.0, y1 - gap);
        y1 = shown ? 0 : gap;  // unscaled offset - the layout scale also scales the TranslateTransform
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        DoubleAnimation h = new DoubleAnimation(to, TimeSpan.FromMilliseconds(360)) { EasingFunction = ease };
        // When the height animation finishes, SetChromeHeight replaces the animated value with one
        // from the current window height, in case the window was resized during the animation.
        h.Completed += delegate {
            _winBg.BeginAnimation(FrameworkElement.HeightProperty, null);
            SetChromeHeight();
        };
        _winBg.BeginAnimation(FrameworkElement.HeightProperty, h);
        DoubleAnimation t = new DoubleAnimation(y1, TimeSpan.FromMilliseconds(360)) { EasingFunction = ease };
        // Both animations run 360 ms. The translate's completion marks the end of the header
        // transition for OnSizeChanged.
        t.Completed += delegate {
            _outerShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
            _outerShift.Y = y1;
            _hdrAnimating = false;
        };
        _outerShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, t);
    }

    /// <summary>
    /// Bounding rectangle of an element in window coordinates, including scale and translate
    /// transforms. Returns Rect.Empty when the transform cannot be made, for example while the
    /// element is detached, and callers treat Empty as no hit.
    /// </summary>
    private Rect RectOf(FrameworkElement el) {
        try {
            GeneralTransform gt = el.TransformToAncestor(this);
            Point p0 = gt.Transform(new Point(0, 0));
            Point p1 = gt.Transform(new Point(el.ActualWidth, el.ActualHeight));
            return new Rect(p0, p1);
        } catch { return Rect.Empty; }
    }

    /// <summary>
    /// Opens only while the header is shown. A hover open also needs the left button released; a
    /// click open passes fromClick and skips that check. Opacity goes to 0.95 while the panel drops
    /// from -6 px.
    /// </summary>
    private void ShowMenu(bool fromClick = false) {
        if (_menuShown || !_hdrShown) return;
        if (!fromClick && Mouse.LeftButton != System.Windows.Input.MouseButtonState.Released) return;
        _menuShown = true;
        _menu.Visibility = Visibility.Visible;
        CubicEase ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        _menu.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 0.95, TimeSpan.FromMilliseconds(160L)) { EasingFunction = ease });
        _menuShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new DoubleAnimation(-6, 0, TimeSpan.FromMilliseconds(180L)) { EasingFunction = ease });
    }

    /// <summary>
    /// Fades only the opacity. The panel collapses when the fade ends, unless ShowMenu reopened it
    /// meanwhile. Clearing _menuSticky means the next open decides again whether it stays open.
    /// </summary>
    private void HideMenu() {
        if (!_menuShown) return;
        _menuShown = false;
        _menuSticky = false;
        DoubleAnimation fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(130L)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        fade.Completed += delegate { if (!_menuShown) _menu.Visibility = Visibility.Collapsed; };
        _menu.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// <summary>
    /// Adds WndProc for edge hit-testing and the hotkey message, and registers Ctrl+Alt+P under id
    /// 1. MOD_NOREPEAT stops a held key from firing again and again.
    /// </summary>
    private void OnSourceInitialized(object s, EventArgs e) {
        HwndSource src = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        if (src != null) src.AddHook(WndProc);
        RegisterHotKey(new System.Windows.Interop.WindowInteropHelper(this).Handle, 1, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_P);
    }

    /// <summary>
    /// Hides the whole window while it is shown and not minimised. Otherwise it shows, restores,
    /// brings the header back without the two-second delay, and activates the window.
    /// </summary>
    private void ToggleHotkey() {
        if (IsVisible && WindowState != WindowState.Minimized) { HideMenu(); Hide(); }
        else { Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; ShowHeaderNow(); Activate(); }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
        if (msg == WM_HOTKEY) {
            if (wParam.ToInt32() == 1) { ToggleHotkey(); handled = true; }
            return IntPtr.Zero;
        }
        if (msg != WM_NCHITTEST) return IntPtr.Zero;
        try {
            // lParam holds the screen point as two 16-bit words. The short casts keep the sign, so
            // monitors left of or above the primary work: a low word of 0xFFF6 becomes -10.
            // PointFromScreen turns device pixels into window coordinates.
            int sx = (short)(lParam.ToInt64() & 0xFFFF);
            int sy = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
            Point p = PointFromScreen(new Point(sx, sy));
            // 7-unit edge band on each side. Corners are tested first, so a point at (3,3) gives
            // HTTOPLEFT, not HTLEFT.
            bool left = p.X < 7, right = p.X > ActualWidth - 7, top = p.Y < 7, bottom = p.Y > ActualHeight - 7;
            int ht = 0;
            if (left && top) ht = HTTOPLEFT; else if (right && top) ht = HTTOPRIGHT; else if (left && bottom) ht = HTBOTTOMLEFT; else if (right && bottom) ht = HTBOTTOMRIGHT;
            else if (left) ht = HTLEFT; else if (right) ht = HTRIGHT; else if (top) ht = HTTOP; else if (bottom) ht = HTBOTTOM;
            // Only edge hits are answered. Everything else falls through to default processing, so
            // the interior stays client area for WPF input.
            if (ht != 0) { handled = true; return new IntPtr(ht); }
        } catch { }
        return IntPtr.Zero;
    }


    /// <summary>
    /// A background thread does not keep the process alive after the window closes. Below-normal
    /// priority keeps the probe reads behind the UI.
    /// </summary>
    private void StartPolling() {
        _poll = new Thread(PollLoop);
        _poll.IsBackground = true;
        _poll.Priority = ThreadPriority.BelowNormal;
        _poll.Start();
    }

    /// <summary>
    /// Sleeps before each read, so the first packet comes about a second after start. A probe that
    /// throws yields a Sample with ValueText "-", keeping every slot aligned with its graph. Each
    /// pass replaces the shared array, so a packet the UI has not taken is dropped.
    /// </summary>
    private void PollLoop() {
        while (_polling) {
            Thread.Sleep(1000);
            if (!_polling) return;
            Sample[] pkg = new Sample[_probes.Count];
            for (int i = 0; i < pkg.Length; i++) {
                try { pkg[i] = _probes[i].Next(); } catch { pkg[i] = new Sample { ValueText = "-" }; }
            }
            lock (_pollLock) { _pollPkg = pkg; _pollFresh = true; }
        }
    }

    /// <summary>
    /// Returns null when nothing new has arrived since the last call. Otherwise it clears the
    /// shared slot and hands the array to the caller.
    /// </summary>
    private Sample[] TakeSamples() {
        lock (_pollLock) {
            if (!_pollFresh) return null;
            _pollFresh = false;
            Sample[] pkg = _pollPkg;
            _pollPkg = null;
            return pkg;
        }
    }

    /// <summary>
    /// Pushes at most one packet per tick. The index is bounded by both lengths, so a size mismatch
    /// cannot overrun. The tick also starts the veil after AmbientIdleSeconds and fades the caption
    /// buttons if the pointer is outside.
    /// </summary>
    private void OnTick(object s, EventArgs e) {
        Sample[] pkg = TakeSamples();
        if (pkg != null) {
            for (int i = 0; i < _graphs.Count && i < pkg.Length; i++) _graphs[i].Push(pkg[i]);
        }
        if (!_ambientOn && (DateTime.Now - _lastMove).TotalSeconds >= AmbientIdleSeconds) {
            _ambientOn = true;
            _fadeTarget = 1.0;
            if (_btnsVisible && !IsMouseOver) FadeBtns(0.0);
        }
        // shared 1 Hz timer: topmost re-assert every ~2 s while on
        if (Topmost && ++_topAcc >= 2) { _topAcc = 0; AssertTopmost(); }
        // A held button cancels a pending header show, like the check in ShowHeader, so the header
        // does not pop in mid-drag.
        if (Mouse.LeftButton != MouseButtonState.Released && _hdrDelay != null && _hdrDelay.IsEnabled) _hdrDelay.Stop();
    }
    /// Re-assert HWND_TOPMOST without activating the window.
    private void AssertTopmost() {
        try {
            if (!Topmost) return;
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // Only the z-order changes: position, size and focus are left alone.
            if (h != IntPtr.Zero) SetWindowPos(h, HwndTopmost, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
        } catch { }
    }

    /// <summary>
    /// A press anywhere outside the open menu and the title closes it. Presses inside pass through
    /// to the menu's own handlers.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e) {
        // The base call comes first so the class handler chain runs as usual. Closing the panel
        // here does not stop the press from reaching its target.
        base.OnPreviewMouseLeftButtonDown(e);
        if (!_menuShown || _menu == null) return;
        Rect r = RectOf(_menu);
        if (!r.IsEmpty && r.Contains(e.GetPosition(this))) return;
        // A press on the title is left to the title's own mouse-up, which closes the menu.
        if (_ttl != null && _ttl.Parent is UIElement titleArea && titleArea.IsMouseOver) return;
        HideMenu();
    }
    /// <summary>
    /// Losing focus closes the panel even when a click opened it, since HideMenu also clears the
    /// sticky flag.
    /// </summary>
    protected override void OnDeactivated(EventArgs e) { base.OnDeactivated(e); HideMenu(); }

    /// <summary>
    /// The user can shrink the window down to the content's scaled natural height, but no lower
    /// than the space left to the work-area bottom. Example: scale 1.5 and FitLocal 400 give 600;
    /// with MaxFitH at 520, MinHeight becomes 520.
    /// </summary>
    private void OnSizeChanged(object s, SizeChangedEventArgs e) {
        SaveDebounced();
        if (!_hdrAnimating) MinHeight = Math.Min(_scale * FitLocal(), MaxFitH());
        if (!_hdrAnimating) SetChromeHeight();
    }

    // Natural unscaled height of header band + sparklines + bottom pad (never mid-animation).
    private double FitLocal() {
        try {
            // Measures the graph stack at the unscaled window width less 30 px, with a floor of
            // 200, and no height limit, giving its natural height.
            _stack.Measure(new Size(Math.Max(200.0, ActualWidth / _scale - 30), double.PositiveInfinity));
            // 42 px header, plus the stack, plus an 11 px bottom pad. If measuring throws, it
            // returns 220.
            return 42.0 + _stack.DesiredSize.Height + 11.0;
        } catch { return 220.0; }
    }


    // --- PERFMAN logo from the embedded PNG ---

    private static System.Windows.Media.Imaging.BitmapImage MakeLogo() {
        try {
            System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            bi.StreamSource = new MemoryStream(Convert.FromBase64String(LogoB64));
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        } catch { return null; }
    }

    /// <summary>
    /// A window move counts as activity: it saves, resets the idle clock and sends the veil toward
    /// zero.
    /// </summary>
    private void OnLocationChanged(object s, EventArgs e) { SaveDebounced(); _lastMove = DateTime.Now; _ambientOn = false; _fadeTarget = 0; }

    /// <summary>
    /// dt is capped at 0.1 s, so a stalled dispatcher does not cause a jump. A 2 s stall counts as
    /// 0.1 s. _lastFrame updates before the visibility check, so the first frame after restoring
    /// also starts from a small dt.
    /// </summary>
    private void OnFrame(object s, EventArgs e) {
        DateTime now = DateTime.Now;
        double dt = Math.Min(0.1, (now - _lastFrame).TotalSeconds);
        _lastFrame = now;
        if (!IsVisible || WindowState == WindowState.Minimized) return;
        // Auto-hides only in the normal window state, with the panel closed, no button held and
        // HeaderIdleSeconds of stillness.
        if (_hdrShown && !_menuShown && WindowState == WindowState.Normal && Mouse.LeftButton == MouseButtonState.Released && (now - _lastMove).TotalSeconds >= HeaderIdleSeconds) HideHeader();
        if (_hdrShown && _ttl != null && _menu != null) {
            Point mp = Mouse.GetPosition(this);
            Rect r0 = RectOf(_ttl);
            Rect r1 = _menuShown ? RectOf(_menu) : Rect.Empty;
            bool hoverTitle = !r0.IsEmpty && r0.Contains(mp);   // the TITLE panel only - never hot-corners or top strip
            bool hoverMenu = !r1.IsEmpty && r1.Contains(mp);
            // While the panel is open, a pointer inside the combined x-range of the title and
            // panel, from the window top down to the panel's bottom, still counts as over the
            // panel. A diagonal move from the title to the panel therefore does not start the
            // close timer.
            if (!hoverMenu && _menuShown && !r1.IsEmpty && !r0.IsEmpty) {
                double xl = Math.Min(r0.Left, r1.Left), xr = Math.Max(r0.Right, r1.Right);
                hoverMenu = mp.X >= xl && mp.X <= xr && mp.Y >= 0 && mp.Y <= r1.Bottom;
            }
            if (hoverTitle && !_menuShown && !_menuSuppress) {
                // dwell: the pointer must rest on the title ~0.25 s before the settings open,
                // so a pointer that merely passes across the header on the way down or up
                // never opens them by itself. Only a deliberate left-click opens immediately.
                _menuArm += dt;
                // A hover open is not sticky, so the away timer below can close it.
                if (_menuArm >= 0.25) { _menuSticky = false; ShowMenu(false); }
            } else {
                _menuArm = 0;
                // The suppression after a double-click or closing click lasts until the pointer has
                // left the title.
                if (!r0.IsEmpty && !hoverTitle) _menuSuppress = false;
            }
            if (_menuShown) {
                if (_menuSticky) { /* opened by a click: settings stay until a click closes them */ }
                else if (hoverTitle || hoverMenu) _menuSilent = 0;
                else { _menuSilent += dt; if (_menuSilent >= 0.26) HideMenu(); }  // ~3 ticks at 100 ms
                // Keeps the SMALL button in step with collapses made by other paths while the
                // panel is visible.
                UpdateSmallLit();
            }
        }
        for (int i = 0; i < _graphs.Count; i++) _graphs[i].SmoothTick();
        // Glow target is 0.30 plus 0.65 times the average graph activity. Each frame moves 10% of
        // the remaining gap. Example: an average of 1 gives a target of 0.95, and from 0.55 the
        // next frame reaches 0.59.
        if (_logoGlow != null && _graphs.Count > 0) {
            double act = 0.0;
            for (int i = 0; i < _graphs.Count; i++) act += _graphs[i].Activity();
            act /= _graphs.Count;
            double target = 0.30 + 0.65 * act;
            _logoPulse += (target - _logoPulse) * 0.10;
            _logoGlow.Opacity = _logoPulse;
        }

        if (_fade != _fadeTarget) {
            // Frame-rate-independent easing: each frame covers 1 - e^(-2.2·dt) of the gap, about
            // 0.197 at dt = 0.1. Within 0.004 of the target it snaps there, so the inequality
            // check above finally stops.
            _fade += (_fadeTarget - _fade) * (1.0 - Math.Exp(-dt * 2.2));
            if (Math.Abs(_fadeTarget - _fade) < 0.004) _fade = _fadeTarget;
        }
        _t += dt;
        // Once fully faded out, both brushes are set to 0 a single time and the drift work is
        // skipped.
        if (_fade <= 0.0) {
            if (_ambSweep.Opacity != 0.0) { _ambSweep.Opacity = 0; _ambGrain.Opacity = 0; }
            return;
        }
        _veilAcc += dt;
        if (_veilAcc < 0.1) return;
        _veilAcc = 0;
        // Slow drift: the gradient glides on a gentle diagonal, the grain drifts with its line laminate and specks.
        _sweepTf.X = 44 * Math.Sin(2 * Math.PI * _t / 61.0);
        _sweepTf.Y = 26 * Math.Sin(2 * Math.PI * _t / 89.0);
        _grainTf.X = 8 * Math.Sin(2 * Math.PI * _t / 53.0) + 0.35 * _t;
        _grainTf.Y = 4 * Math.Sin(2 * Math.PI * _t / 41.0) + 0.12 * _t;
        _ambSweep.Opacity = _fade;
        _ambGrain.Opacity = _fade;
    }

    // Window background chrome follows the header state: it spans the full window height
    // while the header is shown and is 32 px shorter while the header is hidden.
    private void SetChromeHeight() {
        try {
            double fit = ActualHeight > 0 ? ActualHeight / _scale : FitLocal();
            _winBg.BeginAnimation(FrameworkElement.HeightProperty, null);
            _winBg.Height = _hdrShown ? fit : Math.Max(21.0, fit - 32.0);
        } catch { }
    }



    // Screen-space max height: work-area bottom minus the window top, both in DIPs of this
    // window's own monitor. Prevents autofit from growing the window down off-screen.
    private double MaxFitH() {
        try {
            IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h != IntPtr.Zero) {
                MRECT r;
                if (GetWindowRect(h, out r)) {
                    MONITORINFO mi = new MONITORINFO(); mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
                    IntPtr mon = MonitorFromWindow(h, 2); // MONITOR_DEFAULTTONEAREST
                    if (mon != IntPtr.Zero && GetMonitorInfo(mon, ref mi)) {
                        // The window and monitor rectangles are physical pixels, so dividing by
                        // the DPI scale gives window units. Example: work bottom 2100, window top
                        // 300, scale 1.5 gives 1200, less a 12 px margin, so 1188; the floor is
                        // 240.
                        double dpiY = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY;
                        if (dpiY <= 0) dpiY = 1.0;
                        double workPx = (mi.rcWork.Bottom - r.Top) / dpiY;
                        return Math.Max(240, workPx - 12);
                    }
                }
            }
        } catch { }
        // Fallback uses the primary work area and the window's Top in WPF units. If that also
        // fails, it returns 1040.
        try { Rect wa = SystemParameters.WorkArea; return Math.Max(240, wa.Bottom - Top - 12); } catch { return 1040; }
    }


    /// <summary>
    /// Deferred to ApplicationIdle so freshly collapsed or expanded graphs are measured after
    /// layout. Skipped while maximised. MinHeight is lowered first, because WPF would otherwise
    /// hold Height at the old floor when the content shrinks.
    /// </summary>
    private void FitToContent() {
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(delegate {
            if (WindowState == WindowState.Maximized) return;
            double maxH = MaxFitH();
            double wantScaled = _scale * FitLocal();
            MinHeight = Math.Min(wantScaled, maxH);
            Height = Math.Min(maxH, wantScaled);
            SetChromeHeight();
        }));
    }

    /// <summary>
    /// If any graph is open, all collapse; only when every graph is collapsed do all expand.
    /// Example: three graphs with one open all collapse. It does not change _tiny.
    /// </summary>
    private void ToggleAll() {
        bool anyOpen = false;
        for (int i = 0; i < _graphs.Count; i++) if (!_graphs[i].Collapsed) { anyOpen = true; break; }
        for (int i = 0; i < _graphs.Count; i++) _graphs[i].SetCollapsed(anyOpen);
    }

    // When every graph is collapsed the window collapses to its minimum width; expanding
    // any graph restores the width that was on screen just before - not the development
    // default and not the minimum floor.
    private void SyncCollapsedWidth() {
        // An empty graph list never counts as all collapsed, so the width is not pinned without
        // graphs.
        bool allC = _graphs.Count > 0;
        for (int i = 0; i < _graphs.Count; i++) if (!_graphs[i].Collapsed) { allC = false; break; }
        if (allC && !_widthPinned) {
            _widthPinned = true;
            // Remembers the width on screen, or MinWidth if that is larger, before narrowing.
            _pinnedW = Width > MinWidth ? Width : MinWidth;
            Width = MinWidth;
        } else if (!allC && _widthPinned) {
            _widthPinned = false;
            // Restores only a width above the current MinWidth; otherwise the window keeps its
            // present width.
            if (_pinnedW > MinWidth) Width = _pinnedW;
        }
    }

    // Double-click the PERFMAN logo: TINY collapses every graph down to its bar;
    // a second double-click puts them all back.
    private void TinyMode() {
        // Forces every graph to the state chosen by _tiny, then relights SMALL, refits the height
        // and saves.
        if (!_tiny) {
            _tiny = true;
            for (int i = 0; i < _graphs.Count; i++) _graphs[i].SetCollapsed(true);
        } else {
            _tiny = false;
            for (int i = 0; i < _graphs.Count; i++) _graphs[i].SetCollapsed(false);
        }
        UpdateSmallLit();
        FitToContent();
        SaveDebounced();
    }

    /// <summary>
    /// The probe order sets the graph order and the sample index: CPU, memory, each physical disk
    /// except the _Total aggregate, active network interfaces, then discovered GPUs.
    /// </summary>
    private void BuildProbes() {
        _probes = new List<IProbe>();
        _probes.Add(new CpuProbe());
        _probes.Add(new MemoryProbe());
        foreach (string d in Instances("PhysicalDisk").Where(x => x != "_Total")) _probes.Add(new DiskProbe(d));
        foreach (string n in NetProbe.ActiveInstances(Instances("Network Interface"))) _probes.Add(new NetProbe(n));
        foreach (GpuProbe g in GpuProbe.Discover()) _probes.Add(g);
    }

    /// <summary>
    /// Returns no names when the counter category is missing or cannot be read, so that probe type
    /// simply adds no graphs.
    /// </summary>
    private static IEnumerable<string> Instances(string cat) {
        try { return new PerformanceCounterCategory(cat).GetInstanceNames(); }
        catch { return new string[0]; }
    }

    /// <summary>
    /// Throttle, not a deferral: a call within 400 ms of the last save is dropped. The Closing
    /// handler's direct SaveCfg writes whatever state was skipped at the end. Example: a slider
    /// drag only saves the values reached at least 400 ms apart.
    /// </summary>
    private void SaveDebounced() {
        if (_loading) return;
        if ((DateTime.UtcNow - _lastSave).TotalMilliseconds < 400) return;
        _lastSave = DateTime.UtcNow;
        SaveCfg();
    }

    /// <summary>
    /// Writes a flat JSON object by hand. While maximised it stores RestoreBounds, so the next
    /// start gets the normal-size rectangle plus State "Maximized". Flags are stored as 0 or 1, and
    /// write errors are ignored.
    /// </summary>
    private void SaveCfg() {
        try {
            Rect bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
            File.WriteAllText(_cfgFile,
                "{" + "\"Left\":" + Fmt(bounds.X) + ",\"Top\":" + Fmt(bounds.Y) + ",\"Width\":" + Fmt(bounds.Width)
                + ",\"Height\":" + Fmt(bounds.Height) + ",\"State\":\"" + WindowState + "\",\"TopMost\":" + (Topmost ? 1 : 0)
                + ",\"Bg\":" + _bgPct + ",\"White\":" + (_whiteBg ? 1 : 0) + ",\"Big\":" + (_big ? 1 : 0) + "}");
        } catch { }
    }
    /// <summary>
    /// Invariant culture and at most two decimals, so ParseJson reads it back the same way under
    /// any locale. Example: 123.456 becomes "123.46", and 80 stays "80".
    /// </summary>
    private static string Fmt(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Builds a new frozen two-stop gradient (light for white, dark otherwise) and uses the
    /// percentage as brush opacity. At 0% the edge border goes transparent as well.
    /// </summary>
    private void ApplyBg() {
        Color tc, bc;
        if (_whiteBg) { tc = Colors.White; bc = Color.FromRgb(0xF1, 0xF3, 0xF5); }
        else { tc = Color.FromRgb(0x1B, 0x1E, 0x23); bc = Color.FromRgb(0x10, 0x12, 0x15); }
        LinearGradientBrush g = new LinearGradientBrush();
        g.StartPoint = new Point(0, 0); g.EndPoint = new Point(0, 1);
        g.GradientStops.Add(new GradientStop(tc, 0));
        g.GradientStops.Add(new GradientStop(bc, 1));
        g.Opacity = Math.Max(1.0 / 255.0, _bgPct / 100.0);  // 0 would drop the native hit-test rectangle (click-through); 1/255 is invisible but still draws
        g.Freeze();
        if (_winBg != null) {
            _winBg.Background = g;
            _winBg.BorderBrush = _bgPct == 0 ? Brushes.Transparent : EdgeBrush;
        }
    }

    /// <summary>
    /// Dark tooltip matching the settings panel. The system drop shadow is turned off.
    /// </summary>
    private static ToolTip DarkTip(string text) {
        return new ToolTip { Content = text,
            Background = new SolidColorBrush(Color.FromRgb(0x1D, 0x21, 0x27)), Foreground = GrayText,
            BorderBrush = EdgeBrush, BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 5),
            HasDropShadow = false };
    }

    private void PaintWhite() {
        if (_whiteBtn == null) return;
        _whiteBtn.BorderBrush = _whiteBg ? Accent : EdgeBrush;
        _whiteBtn.Background = _whiteBg ? new SolidColorBrush(Color.FromArgb(30, 0x4C, 0xC2, 0xFF)) : Brushes.Transparent;
        _whiteTxt.Foreground = _whiteBg ? Accent : GrayText;
    }

    private void EnsureWhiteVisible() {
        // Ticking WHITE is a promise the white shows: from a fully invisible
        // background the bar would do nothing until the user also dragged the
        // slider, so clear the invisibility for them.
        if (_whiteBg && _bgPct == 0 && _bgSlider != null) _bgSlider.Value = 100;
    }

    /// <summary>
    /// Scales the whole window content through a LayoutTransform, and counter-scales the panel by
    /// 1/1.5 so its net size stays 1. MinWidth follows the scale (375 at 1.5), and the height is
    /// refitted to the scaled content.
    /// </summary>
    private void ApplyScale() {
        try {
            _scale = _big ? 1.5 : 1.0;
            _winBg.LayoutTransform = new System.Windows.Media.ScaleTransform(_scale, _scale);
            // The menu keeps its size; only its margin grows.
            if (_menu != null) { double k = _big ? (1.0 / _scale) : 1.0; _menu.LayoutTransform = new System.Windows.Media.ScaleTransform(k, k); }
            MinWidth = 250 * _scale;
            FitToContent();
            SaveDebounced();
        } catch { }
    }

    private void PaintBig() {
        if (_bigBtn == null) return;
        _bigBtn.BorderBrush = _big ? Accent : EdgeBrush;
        _bigBtn.Background = _big ? new SolidColorBrush(Color.FromArgb(30, 0x4C, 0xC2, 0xFF)) : Brushes.Transparent;
        _bigTxt.Foreground = _big ? Accent : GrayText;
    }

    /// <summary>
    /// Called every frame while the panel is open, so it repaints only when the lit state changes.
    /// An empty graph list leaves it unlit.
    /// </summary>
    private void UpdateSmallLit() {
        if (_smallBtn == null) return;
        bool allC = _graphs.Count > 0;
        for (int i = 0; i < _graphs.Count; i++) if (!_graphs[i].Collapsed) { allC = false; break; }
        if (allC == _smallLit) return;
        _smallLit = allC;
        _smallBtn.BorderBrush = allC ? Accent : EdgeBrush;
        _smallBtn.Background = allC ? new SolidColorBrush(Color.FromArgb(30, 0x4C, 0xC2, 0xFF)) : Brushes.Transparent;
        _smallTxt.Foreground = allC ? Accent : GrayText;
    }

    /// <summary>
    /// Each key applies only if present, clamped to sane ranges: size from 250/240 up to 4000. Any
    /// exception ends loading quietly, and the finally clause re-enables saving in every case,
    /// including the early return.
    /// </summary>
    private void LoadCfg() {
        _loading = true;
        try {
            if (!File.Exists(_cfgFile)) return;
            Dictionary<string, string> d = ParseJson(File.ReadAllText(_cfgFile));
            if (Has(d, "Width")) Width = Math.Max(250, Math.Min(4000, GetD(d, "Width")));
            if (Has(d, "Height")) Height = Math.Max(240, Math.Min(4000, GetD(d, "Height")));
            if (Has(d, "Left")) {
                double l = GetD(d, "Left"), t = Has(d, "Top") ? GetD(d, "Top") : 60;
                double vl = SystemParameters.VirtualScreenLeft, vt = SystemParameters.VirtualScreenTop;
                double vw = SystemParameters.VirtualScreenWidth, vh = SystemParameters.VirtualScreenHeight;
                // The window must keep at least 80 px on screen from the left and top edges of the
                // virtual screen, and must start at least 40 px inside its right and bottom edges;
                // otherwise it moves to 40 px inside. Example: with the virtual screen at 0 to
                // 1920 and Width 400, Left is kept between -320 and 1880.
                if (l < vl - Width + 80 || l > vl + vw - 40) l = vl + 40;
                if (t < vt - Height + 80 || t > vt + vh - 40) t = vt + 40;
                Left = l; Top = t;
            }
            if (Has(d, "State") && d["State"] == "Maximized") WindowState = WindowState.Maximized;
            if (Has(d, "TopMost")) Topmost = GetD(d, "TopMost") >= 1;
            if (Has(d, "Bg")) _bgPct = (int)Math.Max(0, Math.Min(100, GetD(d, "Bg")));
            // Setting the slider runs its handler, which redraws the background. _loading blocks
            // the save that handler would start.
            if (_bgSlider != null) _bgSlider.Value = _bgPct;
            if (Has(d, "White")) _whiteBg = GetD(d, "White") >= 1;
            EnsureWhiteVisible();
            PaintWhite();
            if (Has(d, "Big")) _big = GetD(d, "Big") >= 1;
            PaintBig();
            // ApplyScale comes after _big is read; the scale and min width it sets depend on that
            // flag.
            ApplyScale();
            ApplyBg();
            PaintPin();
        } catch { } finally { _loading = false; }
    }

    /// <summary>
    /// Reads only flat "key": "string" or "key": number pairs, enough for the file SaveCfg writes.
    /// A later duplicate key overwrites an earlier one, and string values lose their quotes.
    /// Example: {"Left":12.5,"State":"Normal"} gives Left = "12.5" and State = "Normal".
    /// </summary>
    private static Dictionary<string, string> ParseJson(string s) {
        Dictionary<string, string> d = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(s, "\"(\\w+)\"\\s*:\\s*(\"[^\"]*\"|[-\\d.]+)")) d[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
        return d;
    }
    private static bool Has(Dictionary<string, string> d, string k) { return d.ContainsKey(k); }
    /// <summary>
    /// A value that fails to parse, such as "-", comes back as 0. The callers' clamps and "&gt;= 1"
    /// checks then treat it as the lowest setting or as off.
    /// </summary>
    private static double GetD(Dictionary<string, string> d, string k) {
        double v; double.TryParse(d[k], NumberStyles.Any, CultureInfo.InvariantCulture, out v); return v;
    }
}

}
