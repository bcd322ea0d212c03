/*
 * Drives the sample's MainForm through reflection on its private controls and fields, checking the
 * message boxes and template files that enrollment and verification produce. The constructor
 * writes two finger files and points BIOAPI_SENSOR at the first. Start initializes BioAPI and
 * shows the form, Choose picks a BSP, and Click presses a button while a timer closes whatever box
 * opens and reports it. Dispose closes the form, terminates BioAPI and deletes the finger files
 * and the templates the tests write, so no template is left behind for the next test.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using BioAPI;
using BioAPI.framework.h_layer;
using BioAPI.include;
using Xunit;

// WinForms wants one thread: the tests run one after another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MainFormTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates both files empty. The tests swap BIOAPI_SENSOR to fingerB to present
    /// a finger that differs from the enrolled one.
    /// </summary>
    readonly string fingerA = Path.GetTempFileName(), fingerB = Path.GetTempFileName();
    MainForm form;

    public MainFormTests()
    {
        File.WriteAllText(fingerA, "ridges of finger A");
        File.WriteAllText(fingerB, "ridges of finger B");
        // The variable is process-wide. A test that changes it (to fingerB or null) is reset by
        // the next test's constructor.
        Environment.SetEnvironmentVariable("BIOAPI_SENSOR", fingerA);
    }

    public void Dispose()
    {
        // form stays null in tests that never call Start, such as the one that runs Main itself.
        if (form != null)
            form.Close();
        // The return value is ignored, since Main may already have terminated the framework.
        manage_interface.BioAPI_Terminate();
        File.Delete(fingerA);
        File.Delete(fingerB);
        // Built with the same GetFullPath expression the tests use to look for templates.
        File.Delete(Path.GetFullPath("c:\\alice.bir"));
        File.Delete(Path.GetFullPath("c:\\mallory.bir"));
    }

    // Starts BioAPI and opens the window as Main does
    void Start()
    {
        // Asserting OK here keeps a failed init from surfacing later as a misleading button error.
        Assert.Equal(bioapi_type.BioAPI_RETURN.BioAPI_OK,
            manage_interface.BioAPI_Init(new bioapi_type.BioAPI_VERSION(1, 10), 0, null, 0, null));
        form = new MainForm();
        form.Show();
    }

    static T Field<T>(MainForm form, string name)
    {
        // GetField gives null for an unknown name, so a renamed field fails here with a
        // NullReferenceException. A field of another type fails the cast instead.
        return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    void Choose(int bsp)
    {
        // Setting SelectedIndex fires the combo's change event, which attaches the chosen BSP (see
        // ChoosingABsp_ReleasesThePreviousAndAttachesIt).
        Field<ComboBox>(form, "comboBox_EnumTech").SelectedIndex = bsp;
    }

    // Clicks the button and answers the message box it opens: "caption: text", or null for none
    string Click(string button, string userId)
    {
        // box stays null if no other form opened during the click.
        string box = null;
        // A WinForms timer ticks on this thread's message loop. A modal box opened by PerformClick
        // pumps that loop, so the tick can close the box before PerformClick returns.
        Timer timer = new Timer { Interval = 50 };
        timer.Tick += delegate {
            // ToArray snapshots the list because closing a form removes it from OpenForms during
            // the loop.
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                if (!(open is MainForm))
                {
                    // For example, a form captioned "Bad User Id" with msgbox_text "Please specify
                    // a user id" gives "Bad User Id: Please specify a user id".
                    box = open.Text + ": " + open.GetType().GetField("msgbox_text",
                        BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open);
                    open.Close();
                }
        };
        // The user id must be in place before the click, because the button handlers read it.
        Field<TextBox>(form, "textBox_UserID").Text = userId;
        timer.Start();
        Field<Button>(form, button).PerformClick();
        // Disposing also stops the timer, so it can't tick during a later click.
        timer.Dispose();
        return box;
    }

    [Fact]
    public void Main_RunsUntilOkEndsTheProgram()
    {
        StringWriter console = new StringWriter();
        TextWriter stdout = Console.Out;
        Exception thrown = null;
        bool clicked = false;
        // A thread of its own: a form closed on this one leaves its queue quitting
        Thread program = new Thread(() => {
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate {
                MainForm main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                // The form may not be shown yet on early ticks, so polling continues until it
                // appears.
                if (main == null)
                    return;
                // The timer stops before OK ends the program, so OK is clicked only once.
                timer.Stop();
                Field<ComboBox>(main, "comboBox_EnumTech").SelectedIndex = 0;
                clicked = true;
                Field<Button>(main, "button_OK").PerformClick();
            };
            timer.Start();
            try {
                // Main is private, static and parameterless. Any exception arrives wrapped in a
                // TargetInvocationException and is kept for the assertion after Join.
                typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            catch (Exception ex) {
                thrown = ex;
            }
            timer.Dispose();
        });
        // SetOut is process-wide, so output written on the program thread lands in console.
        // Restoring it only after Join captures all of it.
        Console.SetOut(console);
        program.Start();
        program.Join();
        Console.SetOut(stdout);

        Assert.Null(thrown);
        Assert.True(clicked);
        Assert.Contains("Main thread exits", console.ToString());
        uint count = 0, returned = 0;
        // NOT_INITIALIZED after Main returns shows that Main terminated the framework.
        Assert.Equal(bioapi_type.BioAPI_RETURN.BioAPI_ERRCODE_NOT_INITIALIZED,
            bioapi_api.BioAPI_EnumModules(null, 0, ref count, ref returned));
    }

    [Fact]
    public void Load_ListsTheInstalledBsps()
    {
        Start();
        ComboBox combo = Field<ComboBox>(form, "comboBox_EnumTech");

        // Choose relies on this order: index 0 is the first item and index 1 is the second.
        Assert.Equal(new[] { "Stand-in BSP (process apart)", "Stand-in BSP (integrated verify)" },
            combo.Items.Cast<object>().Select(combo.GetItemText));
    }

    [Fact]
    public void ChoosingABsp_ReleasesThePreviousAndAttachesIt()
    {
        Start();
        Choose(0);
        bioapi_type.BioAPI_HANDLE first = Field<bioapi_type.BioAPI_HANDLE>(form, "gModuleHandle");
        Choose(1);

        Assert.NotEqual(0, (int)first);
        Assert.NotEqual(first, Field<bioapi_type.BioAPI_HANDLE>(form, "gModuleHandle"));
        // Detaching the first handle again is rejected, which shows that choosing the second BSP
        // already detached it.
        Assert.Equal(bioapi_type.BioAPI_RETURN.BioAPI_ERRCODE_INVALID_MODULE_HANDLE, manage_interface.BioAPI_ModuleDetach(first));
    }

    [Fact]
    public void Enroll_WritesTheTemplateFile()
    {
        Start();
        Choose(0);

        // null means no box opened, so enrollment reported nothing.
        Assert.Null(Click("button_Enroll", "alice"));
        Assert.True(new FileInfo(Path.GetFullPath("c:\\alice.bir")).Length > 0);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void Verify_MatchesOnlyTheEnrolledFinger(int bsp)
    {
        Start();
        Choose(bsp);
        Assert.Null(Click("button_Enroll", "alice"));

        Assert.Equal("BioAPI: Match", Click("button_Verify", "alice"));
        Environment.SetEnvironmentVariable("BIOAPI_SENSOR", fingerB);
        // The template enrolled from fingerA must not match fingerB. This is checked for both
        // BSPs.
        Assert.Equal("BioAPI: No Match", Click("button_Verify", "alice"));
    }

    [Fact]
    public void EnrollAndVerify_WithoutUserId_AskForOne()
    {
        Start();
        Choose(0);

        Assert.Equal("Bad User Id: Please specify a user id", Click("button_Enroll", ""));
        Assert.Equal("Bad User Id: Please specify a user id", Click("button_Verify", ""));
    }

    [Fact]
    public void Enroll_UserIdLeavingTheTemplateFolder_IsRefused()
    {
        Start();
        Choose(0);

        // The id climbs out of the template folder, so the form must answer with an error and
        // write no file there.
        Assert.Equal("BioAPI error: BioAPI Error Code: BioAPI_ERRCODE_INTERNAL_ERROR", Click("button_Enroll", "/../../escaped"));
        Assert.False(File.Exists(Path.GetFullPath("../escaped.bir")));
    }

    [Fact]
    public void Enroll_WithoutFingerOrBsp_IsAnError()
    {
        Start();
        // Without Choose, no module is attached.
        Assert.Equal("BioAPI error: BioAPI Error Code: BioAPI_ERRCODE_INVALID_MODULE_HANDLE", Click("button_Enroll", "alice"));

        Choose(0);
        // With no sensor file, capture fails, and no template may be written.
        Environment.SetEnvironmentVariable("BIOAPI_SENSOR", null);
        Assert.Equal("BioAPI error: BioAPI Error Code: BioAPI_ERRCODE_UNABLE_TO_CAPTURE", Click("button_Enroll", "alice"));
        Assert.False(File.Exists(Path.GetFullPath("c:\\alice.bir")));
    }

    [Fact]
    public void Verify_WithoutAnAllowedTemplate_SaysUserNotEnrolled()
    {
        Start();
        Choose(0);
        // A Hashtable is a serialized type the form refuses to load as a template. An absent file
        // (nobody) and a refused type (mallory) must both give the same box.
        using (FileStream file = File.Create(Path.GetFullPath("c:\\mallory.bir")))
            new BinaryFormatter().Serialize(file, new Hashtable());
        StringWriter console = new StringWriter();
        TextWriter stdout = Console.Out;
        Console.SetOut(console);
        try {
            Assert.Equal("Bad User Id: User not enrolled", Click("button_Verify", "nobody"));
            Assert.Equal("Bad User Id: User not enrolled", Click("button_Verify", "mallory"));
        }
        finally {
            Console.SetOut(stdout);
        }
        Assert.Contains("Type not allowed in a template file", console.ToString());
    }

    [Fact]
    public void Verify_BeforeChoosingABsp_IsAnError()
    {
        Start();
        // A well-formed template is written directly, so the error can only come from the missing
        // BSP.
        using (FileStream file = File.Create(Path.GetFullPath("c:\\alice.bir")))
            new BinaryFormatter().Serialize(file, new bioapi_type.BioAPI_BIR { BiometricData = new byte[] { 1 } });

        Assert.Equal("BioAPI error: BioAPI Error Code: BioAPI_ERRCODE_INVALID_MODULE_HANDLE", Click("button_Verify", "alice"));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void Verify_WithoutFinger_IsAnError(int bsp)
    {
        Start();
        Choose(bsp);
        Assert.Null(Click("button_Enroll", "alice"));
        // Enrollment has already succeeded. The emptied finger file then makes capture fail during
        // verify.
        File.WriteAllText(fingerA, "");

        Assert.Equal("BioAPI error: BioAPI Error Code: BioAPI_ERRCODE_UNABLE_TO_CAPTURE", Click("button_Verify", "alice"));
    }
}
