/*
 * Runs a Windows Forms front end over the BioAPI framework, which Main initializes before showing
 * the form and terminates after the form's message loop ends. At load the form asks BioAPI for the
 * installed biometric service providers and binds their schemas to a combo box; choosing one
 * releases any previous module, then loads and attaches the new one, leaving its handle in
 * gModuleHandle and its UUID in uuid. Enrollment creates a template through the attached module
 * and serializes it with BinaryFormatter to a per-user file under the root of drive C.
 * Verification reads that file back through a binder that limits the allowed types, then either
 * captures, optionally processes and matches, or lets the module capture and verify in one call.
 * ReleaseBSP detaches before it unloads and runs on every module switch and on close.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;

using BioAPI;
using BioAPI.include;
using BioAPI.framework.h_layer;
using BioAPI.framework.bioapi_util;

using BioAPI_UUID = BioAPI.include.bioapi_type.BioAPI_UUID;
using BioAPI_HANDLE = BioAPI.include.bioapi_type.BioAPI_HANDLE;
using BioAPI_BSP_SCHEMA = BioAPI.include.bioapi_schema.BioAPI_BSP_SCHEMA;
using BioAPI_BIR_HANDLE = BioAPI.include.bioapi_type.BioAPI_BIR_HANDLE;
using BioAPI_VERSION = BioAPI.include.bioapi_type.BioAPI_VERSION;
using BioAPI_RETURN = BioAPI.include.bioapi_type.BioAPI_RETURN;
using BioAPI_BIR_PURPOSE = BioAPI.include.bioapi_type.BioAPI_BIR_PURPOSE;
using BioAPI_BIR_HEADER = BioAPI.include.bioapi_type.BioAPI_BIR_HEADER;
using BioAPI_INPUT_BIR = BioAPI.include.bioapi_type.BioAPI_INPUT_BIR;
using BioAPI_FAR = BioAPI.include.bioapi_type.BioAPI_FAR;
using BioAPI_BOOL = BioAPI.include.bioapi_type.BioAPI_BOOL;
using BioAPI_FRR = BioAPI.include.bioapi_type.BioAPI_FRR;
using BioAPI_BIR_DATA_TYPE = BioAPI.include.bioapi_type.BioAPI_BIR_DATA_TYPE;
using BioAPI_INPUT_BIR_FORM = BioAPI.include.bioapi_type.BioAPI_INPUT_BIR_FORM;
using BioAPI_BIR = BioAPI.include.bioapi_type.BioAPI_BIR;

using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

using System.Diagnostics;

/*************************************************************************
	MainForm - User Interaction Window

The sample application consists of a single class, MainForm, which contains 
the code that interacts with the BioAPI interface. This application
illustrates the use of a number of basic BioAPI functions. For a 
complete listing of the BioAPI functions, refer to the BioAPI documentation.
Some of the functions illustrated in this application are described
below.


BioAPI_Init
A convenience function which initializes the application. Registers memory 
management callback functions. Notifies all BSP's used by the application 
that they have been initialized. Initializes all BFP layers.

BioAPI_Enroll
Creates a template from a raw sample by using a BSP.

BioAPI_Verify
Compares a template to a previously stored template from BioAPI_Enroll. If
the two templates have a sufficiently high match score, the two templates
are classified as a "match."

*************************************************************************/
public class MainForm : System.Windows.Forms.Form
{
	private System.Windows.Forms.GroupBox groupBox1;
	private System.Windows.Forms.ComboBox comboBox_EnumTech;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.GroupBox groupBox2;
	private System.Windows.Forms.Label label_UserID;
	private System.Windows.Forms.TextBox textBox_UserID;
	private System.Windows.Forms.Button button_Enroll;
	private System.Windows.Forms.Button button_Verify;
	private System.Windows.Forms.Button button_OK;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.Container components = null;

    /// <summary>
    /// UUID of the chosen module, set on each selection; ReleaseBSP clears it only after a
    /// successful unload, so a non-null value means an unload is still pending.
    /// </summary>
    BioAPI_UUID uuid = null;
    /// <summary>
    /// Zero means no module is attached; it is filled by ModuleAttach and reset only after a
    /// successful detach, and Enroll and Verify pass it as is.
    /// </summary>
    BioAPI_HANDLE gModuleHandle	= 0;
    /// <summary>
    /// Schema of the selected module; it stays null until the user first picks one, and its
    /// Operations bits choose the verification path.
    /// </summary>
    BioAPI_BSP_SCHEMA CurrSchema = null;
    /// <summary>
    /// Handle that BioAPI_Enroll writes and OutputToFile then saves to the user's file.
    /// </summary>
    BioAPI_BIR_HANDLE EnrolledTemplate = 0;
    /// <summary>
    /// Handles filled during verification, by BioAPI_Capture here and by BioAPI_Process in the next
    /// field.
    /// </summary>
    BioAPI_BIR_HANDLE CapturedTemplate = 0;
    BioAPI_BIR_HANDLE ProcessedBir = 0;

	/// <summary>
	/// Only builds the controls; enumeration and module loading start in MainForm_Load.
	/// </summary>
	public MainForm()
	{
		// Required for Win Form Designer support
		InitializeComponent();

	} // end of MainForm constructor

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
        // BioAPI modules are not released here; MainForm_Closed and button_OK_Click do that
        // through ReleaseBSP.
        if( disposing && components != null )
        {
            components.Dispose();
        }
        base.Dispose( disposing );
    }

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.groupBox1 = new System.Windows.Forms.GroupBox();
		this.label2 = new System.Windows.Forms.Label();
		this.label1 = new System.Windows.Forms.Label();
		this.comboBox_EnumTech = new System.Windows.Forms.ComboBox();
		this.groupBox2 = new System.Windows.Forms.GroupBox();
		this.button_Verify = new System.Windows.Forms.Button();
		this.button_Enroll = new System.Windows.Forms.Button();
		this.label_UserID = new System.Windows.Forms.Label();
		this.textBox_UserID = new System.Windows.Forms.TextBox();
		this.button_OK = new System.Windows.Forms.Button();
		this.groupBox1.SuspendLayout();
		this.groupBox2.SuspendLayout();
		this.SuspendLayout();
		// 
		// groupBox1
		// 
		this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.label2,
																				this.label1,
																				this.comboBox_EnumTech});
		this.groupBox1.Location = new System.Drawing.Point(8, 24);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new System.Drawing.Size(280, 104);
		this.groupBox1.TabIndex = 1;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Technologies";
		// 
		// label2
		// 
		this.label2.Location = new System.Drawing.Point(24, 72);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(216, 23);
		this.label2.TabIndex = 2;
		this.label2.Text = "Current Handle: 0x00000000";
		// 
		// label1
		// 
		this.label1.Location = new System.Drawing.Point(24, 16);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(152, 16);
		this.label1.TabIndex = 1;
		this.label1.Text = "Installed Biometrics";
		// 
		// comboBox_EnumTech
		// 
		this.comboBox_EnumTech.Location = new System.Drawing.Point(24, 40);
		this.comboBox_EnumTech.Name = "comboBox_EnumTech";
		this.comboBox_EnumTech.Size = new System.Drawing.Size(232, 24);
		this.comboBox_EnumTech.TabIndex = 0;
		// 
		// groupBox2
		// 
		this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.button_Verify,
																				this.button_Enroll,
																				this.label_UserID,
																				this.textBox_UserID});
		this.groupBox2.Location = new System.Drawing.Point(8, 152);
		this.groupBox2.Name = "groupBox2";
		this.groupBox2.Size = new System.Drawing.Size(280, 160);
		this.groupBox2.TabIndex = 2;
		this.groupBox2.TabStop = false;
		this.groupBox2.Text = "Authentication";
		// 
		// button_Verify
		// 
		this.button_Verify.Location = new System.Drawing.Point(24, 112);
		this.button_Verify.Name = "button_Verify";
		this.button_Verify.Size = new System.Drawing.Size(232, 24);
		this.button_Verify.TabIndex = 5;
		this.button_Verify.Text = "Verify";
		this.button_Verify.Click += new System.EventHandler(this.button_Verify_Click);
		// 
		// button_Enroll
		// 
		this.button_Enroll.Location = new System.Drawing.Point(24, 80);
		this.button_Enroll.Name = "button_Enroll";
		this.button_Enroll.Size = new System.Drawing.Size(232, 24);
		this.button_Enroll.TabIndex = 4;
		this.button_Enroll.Text = "Enrollment";
		this.button_Enroll.Click += new System.EventHandler(this.button_Enroll_Click);
		// 
		// label_UserID
		// 
		this.label_UserID.Location = new System.Drawing.Point(24, 24);
		this.label_UserID.Name = "label_UserID";
		this.label_UserID.Size = new System.Drawing.Size(152, 16);
		this.label_UserID.TabIndex = 2;
		this.label_UserID.Text = "User ID";
		this.label_UserID.Click += new System.EventHandler(this.label_UserID_Click);
		// 
		// textBox_UserID
		// 
		this.textBox_UserID.Location = new System.Drawing.Point(24, 48);
		this.textBox_UserID.Name = "textBox_UserID";
		this.textBox_UserID.Size = new System.Drawing.Size(232, 22);
		this.textBox_UserID.TabIndex = 3;
		this.textBox_UserID.Text = "";
		// 
		// button_OK
		// 
		this.button_OK.Location = new System.Drawing.Point(304, 32);
		this.button_OK.Name = "button_OK";
		this.button_OK.Size = new System.Drawing.Size(144, 24);
		this.button_OK.TabIndex = 3;
		this.button_OK.Text = "OK";
		this.button_OK.Click += new System.EventHandler(this.button_OK_Click);
		// 
		// MainForm
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
		this.ClientSize = new System.Drawing.Size(456, 324);
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.button_OK,
																	  this.groupBox2,
																	  this.groupBox1});
		this.Icon = new System.Drawing.Icon("Sample.ico");
		this.Name = "MainForm";
		this.Text = "BioAPI Sample Application";
		this.Load += new System.EventHandler(this.MainForm_Load);
		this.Closed += new System.EventHandler(this.MainForm_Closed);
		this.groupBox1.ResumeLayout(false);
		this.groupBox2.ResumeLayout(false);
		this.ResumeLayout(false);

	} // end of InitializeComponent()
	#endregion

	/// <summary>
	/// Windows Forms needs the UI thread in a single-threaded apartment.
	/// </summary>
	[STAThread]
    static void Main() 
    {
		// Version 1.10 is requested here and again when a module is attached.
		BioAPI_VERSION BioAPIVersion = new BioAPI_VERSION(1, 10);

        try {
            // Initialization has to happen before any other BioAPI call, so an exception ends Main
            // before the form is ever shown.
            BioAPI_RETURN ret = manage_interface.BioAPI_Init(BioAPIVersion, 0, null, 0, null);
            }
            catch (Exception ex )
            {
            Console.WriteLine("Exception: \n\tError Message = " + ex.Message);
            return;
            }

		// Blocks until the message loop ends, which the PostQuitMessage calls in the close
		// handlers bring about.
		Application.Run(new MainForm());
        Console.WriteLine("Main thread exits ");

		
		try {
                // Runs after the form is gone, so ReleaseBSP has already been given the chance to
                // detach and unload the module.
                manage_interface.BioAPI_Terminate();
		} // end of try
		catch (Exception ex)
		{
			Console.WriteLine("Exception: \n\tError Message = " + ex.Message);
		} // end of catch (Exception ex)
		
	} // end of Main

    /// <summary>
    /// Enumerates modules in two passes: first for the count, then into an array of that size, and
    /// binds whatever was returned to the combo box.
    /// </summary>
    private void MainForm_Load(object sender, System.EventArgs e)
    {
		BioAPI_RETURN  ret;
      
		// First pass with no storage asks how many BSPs are installed
		UInt32 numBSP = 0, numReturned = 0, arraySize = 0;

		// With a null array and size 0 this call only reports the number of installed modules in
		// numBSP.
		ret = bioapi_api.BioAPI_EnumModules(null, 0, ref numBSP, ref numReturned);

		if (ret != BioAPI_RETURN.BioAPI_OK)
		{
			PrintErrorCode(ret);
		}
		else
		{
			arraySize = numBSP;

			// Each slot gets an empty schema object before the second call, so the array handed to
			// BioAPI has no null entries.
			BioAPI_BSP_SCHEMA[] bspSchemaArray = new BioAPI_BSP_SCHEMA[numBSP];

			if (bspSchemaArray != null)
			{
				for(int j=0; j < arraySize; j++)
				{
					bspSchemaArray [j] = new BioAPI_BSP_SCHEMA(); 
				}
			}
			else
			{
				System.Windows.Forms.MessageBox.Show("Unable to allocate BSP list", "BioAPI Sample", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			try {
				// This time the array is supplied; numReturned tells how many of its entries were
				// actually filled.
				ret = bioapi_api.BioAPI_EnumModules(bspSchemaArray, arraySize, ref numBSP, ref numReturned);
				} 
			catch (Exception ex)
				{
				System.Console.WriteLine("Exception (BioAPI_EnumModules): \n\t " + ex.Message);
				return;
				}

			// Second call, providing storage, modules in storage
			if (ret != BioAPI_RETURN.BioAPI_OK)
			{
				PrintErrorCode(ret);
			}
			else
			{
				// Copy the schemas into a table bound to the combo box
				DataTable BspSchemaTable = new DataTable("BspSchemaTable");

				// Define columns
				BspSchemaTable.Columns.Add("Description");
				// Typing the column as the schema lets SelectedValue give back the schema object
				// itself rather than its text.
				BspSchemaTable.Columns.Add("Schema", typeof(BioAPI_BSP_SCHEMA));

				// Rows are made from numReturned, not numBSP, so unfilled slots are never shown.
				for (UInt32 j=0; j < numReturned; j++)
				{
					DataRow newBspRow = BspSchemaTable.NewRow ();

					newBspRow ["Description"] = bspSchemaArray[j].Description;
					newBspRow ["Schema"] = bspSchemaArray[j];
					
					BspSchemaTable.Rows.Add (newBspRow);
				}

				comboBox_EnumTech.BeginUpdate ();
				comboBox_EnumTech.DataSource = BspSchemaTable;
				comboBox_EnumTech.DisplayMember = "Description";
				comboBox_EnumTech.ValueMember = "Schema";
				comboBox_EnumTech.EndUpdate ();

				// Binding selects the first row; clearing the selection leaves no module loaded
				// until the user chooses one, and the handler is attached afterwards so none of
				// these programmatic changes triggers a load.
				comboBox_EnumTech.SelectedIndex = - 1;
				comboBox_EnumTech.SelectedIndexChanged += new System.EventHandler (OnEnumTechChange);
			} // end of ret != BioAPI_RETURN.BioAPI_OK

		} // end of else (ret != BioAPI_RETURN.BioAPI_OK
		
	} // private void MainForm_Load(...)

    /// <summary>
    /// Releases the module before posting the quit message, so BioAPI_Terminate in Main runs with
    /// no attachment left.
    /// </summary>
    private void MainForm_Closed(object sender, System.EventArgs e)
    {
		Console.WriteLine("MainForm_Closed ");

		ReleaseBSP();

		Win32API.PostQuitMessage(0);
    }

    /// <summary>
    /// Keeps one module attached at a time by releasing the previous one first, then loading the
    /// newly chosen module and attaching to it.
    /// </summary>
    private void OnEnumTechChange(object sender, System.EventArgs e)
    {
        this.ReleaseBSP();
        // SelectedValue is the Schema column of the selected row, so this yields the enumerated
        // schema object.
        CurrSchema = (BioAPI_BSP_SCHEMA)comboBox_EnumTech.SelectedValue;
        uuid = new BioAPI_UUID(CurrSchema.ModuleId);

        BioAPI_RETURN ret;

        try {
            ret = manage_interface.BioAPI_ModuleLoad(uuid, 0, null, null);
            }
        catch (Exception ex)
        {
            Console.WriteLine("BioAPI_ModuleLoad Exception: \n\tError Message = " + ex.Message);
            return;
        }

        // If the load fails, attach is skipped and gModuleHandle stays 0, but uuid is kept, so a
        // later ReleaseBSP still tries to unload it.
        if(ret != BioAPI_RETURN.BioAPI_OK)
        {
            Console.WriteLine("OnEnumTechChange . BioAPI_ModuleLoad error ");
            PrintErrorCode(ret);
        }
        else
        {
            BioAPI_VERSION BioAPIVersion = new BioAPI_VERSION(1, 10);

            try {
                // Attach writes the new session handle into gModuleHandle, which every later
                // BioAPI call on this form uses.
                ret = manage_interface.BioAPI_ModuleAttach(uuid, BioAPIVersion, memfuncs.BioAPIMemoryFuncs, 0, 0, 0, 0, null, 0, null, ref gModuleHandle);
                 }
            catch (Exception ex)
            {
                Console.WriteLine("Exception: \n\tError Message = " + ex.Message);
                return;
            }

				if (ret != BioAPI_RETURN.BioAPI_OK)
				{
					PrintErrorCode(ret);
				}
        }
    }

		// Helper function to display BioAPI error codes
	private static void PrintErrorCode(BioAPI_RETURN bioReturn)
	{
		// Shows the return code converted to text in a modal error box.
		MessageBox.Show("BioAPI Error Code: " + Convert.ToString(bioReturn), 
			"BioAPI error", MessageBoxButtons.OK, MessageBoxIcon.Error);
	}	// end of PrintErrorCode definition

    // BioAPI housekeeping: releases BSP's used by this app
    private void ReleaseBSP()
    {
		// Detach comes before unload; if detaching fails or throws, the method returns with both
		// fields still set, so a later call tries the whole release again.
		BioAPI_RETURN ret;

        if( gModuleHandle != 0)
        {
            try {
                ret = manage_interface.BioAPI_ModuleDetach(gModuleHandle);
                }
            catch (Exception ex)
            {
                Console.WriteLine("BioAPI_ModuleDetach Exception: \n\tError Message = " + ex.Message);
                return;
            }
            if(ret != BioAPI_RETURN.BioAPI_OK)
            {
                PrintErrorCode(ret);
                return;
            }
            else
                gModuleHandle = 0;
        }
        

        // Unloads only when a module was loaded, and clears uuid only on success.
        if(uuid != null)
        {
            try {
                ret = manage_interface.BioAPI_ModuleUnload(uuid, null, null);
                }
            catch (Exception ex)
            {
                Console.WriteLine("BioAPI_ModuleUnload Exception: \n\tError Message = " + ex.Message);
                return;
            }
            if(ret!= BioAPI_RETURN.BioAPI_OK)
                PrintErrorCode(ret);
            else
                uuid = null;
        }
    }

    /// <summary>
    /// Requires a non-empty user ID, which also becomes the file name, then enrolls and saves the
    /// resulting template.
    /// </summary>
    private void button_Enroll_Click(object sender, System.EventArgs e)
    {
        BioAPI_RETURN ret;
        BioAPI_BIR_HANDLE NewTemplate = 0;
        string scannedName = textBox_UserID.Text;
        
        if (scannedName == "")
            System.Windows.Forms.MessageBox.Show("Please specify a user id", "Bad User Id", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else {
            try {
                // No stored template is passed and the timeout is -1; the template handle lands in
                // EnrolledTemplate, which OutputToFile reads.
                ret = bioapi_api.BioAPI_Enroll(gModuleHandle, BioAPI_BIR_PURPOSE.BioAPI_PURPOSE_ENROLL_FOR_VERIFICATION_ONLY, null, ref EnrolledTemplate, null, -1, ref NewTemplate);
                }
            catch (Exception ex)
            {
                Console.WriteLine("BioAPI_Enroll Exception: \n\tError Message = " + ex.Message);
                return;
            }
            if(ret != BioAPI_RETURN.BioAPI_OK)
                PrintErrorCode(ret);
            else {
                    try {
                        // A file is written only after enrollment returned OK.
                        ret = OutputToFile(scannedName, EnrolledTemplate);
                        }
                    catch (Exception ex)
                    {
                        Console.WriteLine("OutputToFile Exception (button_Enroll_Click): \n\tError Message = " + ex.Message);
                        return;
                    }
                    if (ret != BioAPI_RETURN.BioAPI_OK)
                        PrintErrorCode(ret);
                }
        }
    }
    
    /// <summary>
    /// Loads the user's saved template and compares a new sample against it, reporting Match or No
    /// Match.
    /// </summary>
    private void button_Verify_Click(object sender, System.EventArgs e)
    { 
        BioAPI_RETURN ret;
        BioAPI_BIR_HEADER CaptureHeader = new BioAPI_BIR_HEADER();

        string scannedName = textBox_UserID.Text;
        BioAPI_INPUT_BIR EnrolledBir;
        BioAPI_INPUT_BIR CapturedBir = new BioAPI_INPUT_BIR();
        BioAPI_INPUT_BIR CapturedInputBir = new BioAPI_INPUT_BIR();
        BioAPI_FAR FarIn = 0;
        BioAPI_FAR FarOut = 0;
        BioAPI_BOOL Result = BioAPI_BOOL.BioAPI_FALSE;
        BioAPI_BOOL Adapt = BioAPI_BOOL.BioAPI_TRUE;
        // These start as the all-ones bit pattern that an unchecked cast of -1 produces.
        BioAPI_FRR FRRIn = unchecked((BioAPI_FRR)(-1));
        BioAPI_FRR FRROut = unchecked((BioAPI_FRR)(-1));
        BioAPI_BIR_HANDLE AdaptedBIR = unchecked((BioAPI_BIR_HANDLE)(-1));
        BioAPI_BIR_HANDLE FailureBIR = unchecked((BioAPI_BIR_HANDLE)(-1));
        
        if (scannedName == "")
            System.Windows.Forms.MessageBox.Show("Please specify a user id", "Bad User Id", MessageBoxButtons.OK, MessageBoxIcon.Error);
        else {
            EnrolledBir = new BioAPI_INPUT_BIR();
            
            try {
                // InputFromFile fills the EnrolledBir object passed to it with the full record
                // read from the file.
                ret = InputFromFile(scannedName, EnrolledBir);
                }
            catch (Exception ex)
            {
                Console.WriteLine("InputFromFile Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                return;
            }
            // Any failure here, including a missing file or a rejected deserialization, is
            // reported as the user not being enrolled.
            if(ret != BioAPI_RETURN.BioAPI_OK)
                MessageBox.Show("User not enrolled", "Bad User Id", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else {
                // When the schema has bit 0x08 set in Operations, capture, processing and matching
                // are done as separate calls; otherwise, including when no module has been chosen,
                // the module's combined Verify is used.
                if(CurrSchema != null && (CurrSchema.Operations & 0x08) != 0x00) { /* if then explicitly do a Process function */
                    try {
                        // Stores the new sample's handle in CapturedTemplate.
                        ret = bioapi_api.BioAPI_Capture(gModuleHandle, BioAPI_BIR_PURPOSE.BioAPI_PURPOSE_VERIFY, ref CapturedTemplate, -1, ref FailureBIR);
                        }
                    catch (Exception ex)
                    {
                        Console.WriteLine("BioAPI_Capture Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                        return;
                    }
                    if(ret != BioAPI_RETURN.BioAPI_OK)
                    {
                        PrintErrorCode(ret);
                        // Every early error return drops the loaded record, just as the normal
                        // path does at the end.
                        EnrolledBir.InputBIR.BIR = null;

                        return;
                    }
                    
                    try {
                        // The header tells whether the captured data is intermediate and therefore
                        // still needs processing.
                        ret = bioapi_api.BioAPI_GetHeaderFromHandle(gModuleHandle, CapturedTemplate, CaptureHeader);
                        }
                    catch (Exception ex)
                    {
                        Console.WriteLine("BioAPI_GetHeaderFromHandle Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                        return;
                    }
                    if(ret != BioAPI_RETURN.BioAPI_OK)
                    {
                        PrintErrorCode(ret);
                        EnrolledBir.InputBIR.BIR = null;

                        return;
                    }
                    
                    // Intermediate data goes through BioAPI_Process, and its output handle is what
                    // gets matched; any other type is matched as captured.
                    if(CaptureHeader.Type == BioAPI_BIR_DATA_TYPE.BioAPI_BIR_DATA_TYPE_INTERMEDIATE) {
                        CapturedInputBir.Form = BioAPI_INPUT_BIR_FORM.BioAPI_BIR_HANDLE_INPUT;
                        CapturedInputBir.InputBIR.BIRinBSP = CapturedTemplate;

                        try {
                            ret = bioapi_api.BioAPI_Process(gModuleHandle, CapturedInputBir, ref ProcessedBir);
                            }
                        catch (Exception ex)
                        {
                            Console.WriteLine("BioAPI_Process Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                            return;
                        }
                        if(ret != BioAPI_RETURN.BioAPI_OK)
                        {
                            PrintErrorCode(ret);
                            EnrolledBir.InputBIR.BIR = null;
                            return;
                        }
                        FarIn = (BioAPI_FAR)1; /* BioAPI expects non-zero FarIn when doing Verify or Identify operation */
                        CapturedBir.Form = BioAPI_INPUT_BIR_FORM.BioAPI_BIR_HANDLE_INPUT; /* BioAPI operation was done manually */
                        CapturedBir.InputBIR.BIRinBSP = ProcessedBir;
                    } /* if(CaptureHeader.Type==BioAPI_BIR_DATA_TYPE_INTERMEDIATE) */
                    else {
                        FarIn = (BioAPI_FAR)1; /* BioAPI expects non-zero FarIn when doing Verify or Identify operation */
                        CapturedBir.Form = BioAPI_INPUT_BIR_FORM.BioAPI_BIR_HANDLE_INPUT; /* BioAPI operation was done manually */
                        CapturedBir.InputBIR.BIRinBSP = CapturedTemplate;
                    }
                    try {
                        // Compares the captured sample, given by handle, against the enrolled
                        // record given in full, and sets Result.
                        ret = bioapi_api.BioAPI_VerifyMatch (
                                        gModuleHandle, 
                                        ref FarIn, 
                                        ref FRRIn, 
                                        ref Adapt, 
                                        CapturedBir,
                                        EnrolledBir, 
                                        ref AdaptedBIR, 
                                        ref Result, 
                                        ref FarOut, 
                                        ref FRROut, 
                                        null);
                        }
                    catch (Exception ex)
                    {
                        Console.WriteLine("BioAPI_VerifyMatch Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                        return;
                    }
                }
                else { /* integrated capture and verify for this BSP */
                    FarIn = (BioAPI_FAR)1; /* BioAPI expects non-zero FarIn when doing Verify or Identify operation */

                    try {
                        // The module captures the sample itself and compares it against
                        // EnrolledBir in the same call.
                        ret = bioapi_api.BioAPI_Verify(
                                gModuleHandle, 
                                ref FarIn, 
                                ref FRRIn, 
                                ref Adapt, 
                                EnrolledBir,
                                ref AdaptedBIR, 
                                ref Result, 
                                ref FarOut, 
                                ref FRROut,
                                null, 
                                -1, 
                                ref FailureBIR);
                        }
                    catch (Exception ex)
                    {
                        Console.WriteLine("BioAPI_Verify Exception (button_Verify_Click): \n\tError Message = " + ex.Message);
                        return;
                    }
                }

                EnrolledBir.InputBIR.BIR = null; // release dynamically allocated resources

                // ret holds the outcome of the last BioAPI call; Result is read only when that
                // call succeeded.
                if(ret == BioAPI_RETURN.BioAPI_OK)
                    if(Result == BioAPI_BOOL.BioAPI_TRUE)
                        System.Windows.Forms.MessageBox.Show("Match", "BioAPI", MessageBoxButtons.OK);
                    else
                        System.Windows.Forms.MessageBox.Show("No Match", "BioAPI", MessageBoxButtons.OK);
                else
                    PrintErrorCode(ret);
            }
        }
    }
    /// <summary>
    /// Close raises the Closed event, whose handler calls ReleaseBSP again; that second call does
    /// nothing when the first one cleared both fields.
    /// </summary>
    private void button_OK_Click(object sender, System.EventArgs e)
    {
			ReleaseBSP();
			Close();
			Win32API.PostQuitMessage(0);
    }

    private void label_UserID_Click(object sender, System.EventArgs e)
    {

    }

    /// <summary>
    /// Turns a template handle into a full record and serializes it to the user's file, turning
    /// exceptions and bad paths into BioAPI_ERRCODE_INTERNAL_ERROR.
    /// </summary>
    private BioAPI_RETURN OutputToFile(string lptszUserName, BioAPI_BIR_HANDLE BirHandle)
    {
        string OutfileName;
        BioAPI_BIR RawBir = null; // allocated, filled-in in call below 
        BioAPI_RETURN ret = BioAPI_RETURN.BioAPI_OK;

        try {
            ret = bioapi_api.BioAPI_GetBIRFromHandle(gModuleHandle, BirHandle, ref RawBir);
            }
        catch (Exception ex)
        {
            Console.WriteLine("BioAPI_GetBIRFromHandle Exception (in OutputToFile): \n\tError Message = " + ex.Message);
            return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;
            }

        if (ret != BioAPI_RETURN.BioAPI_OK) {
            PrintErrorCode(ret);

            return ret;
            }

        // A user ID that does not give a usable path under the base folder stops the save here.
        OutfileName = TemplateFilePath(lptszUserName);
        if (OutfileName == null)
            return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;
        
            FileStream outFile;

            try {
                // FileMode.Create replaces any earlier template saved for the same user ID.
                outFile = File.Open(OutfileName, FileMode.Create, FileAccess.Write);
                BinaryFormatter Writer = new BinaryFormatter();

                Writer.Serialize(outFile, RawBir);
            }// end of try
            catch (Exception ex)
            {
                Console.WriteLine("Serialize Exception: \n\tError Message = " + ex.Message);
                return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;
            } // end of catch

            outFile.Close();

            return BioAPI_RETURN.BioAPI_OK;
    } // end of OutPutToFile


	/// <summary>
	/// Checks that the user's file exists, deserializes the record under the restricting binder,
	/// and stores it in InputBir as a full record.
	/// </summary>
	private BioAPI_RETURN InputFromFile(string lptszUserName, BioAPI_INPUT_BIR InputBir)
    {
        string InfileName = TemplateFilePath(lptszUserName);
        BioAPI_BIR RawBir;

        if (InfileName == null || !File.Exists(InfileName))
            return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;

        FileStream inFile = File.Open(InfileName, System.IO.FileMode.Open, FileAccess.Read);

        BinaryFormatter Reader = new BinaryFormatter();
        // The binder rejects any type outside its allowed lists, which makes Deserialize throw and
        // this method return an internal error.
        Reader.Binder = new BirSerializationBinder();
        
        try {
            RawBir = (BioAPI_BIR) Reader.Deserialize(inFile);
            }
        catch (Exception ex)
        {
            Console.WriteLine("Deserialize Exception: \n\tError Message = " + ex.Message);
            return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;
            }
        
        inFile.Close();

        try {
            // Marks InputBir as holding a whole record, not a handle inside the module.
            InputBir.Form   = BioAPI_INPUT_BIR_FORM.BioAPI_FULLBIR_INPUT;
            InputBir.InputBIR.BIR = RawBir;
            }
        catch (Exception ex)
        {
            Console.WriteLine("Instantiating InputBir Exception(InputFromFile): \n\tError Message = " + ex.Message);
            return BioAPI_RETURN.BioAPI_ERRCODE_INTERNAL_ERROR;
            }

        return BioAPI_RETURN.BioAPI_OK;
    }

    // Builds the template file path for a user ID; null if it would leave the template folder
    private static string TemplateFilePath(string userName)
    {
        // Normalizing the base folder first makes the StartsWith test below compare paths in the
        // same form.
        string baseDir = Path.GetFullPath("c:\\");
        string fullPath;
        try {
            // For example "alice" becomes c:\alice.bir, while a name that makes GetFullPath throw
            // yields null.
            fullPath = Path.GetFullPath(baseDir + userName + ".bir");
            }
        catch (Exception)
        {
            return null;
        }
        // The comparison ignores case because Windows paths are case-insensitive.
        if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            return null;
        return fullPath;
    }
}

// Restricts deserialized template files to BioAPI types and plain primitive values
internal sealed class BirSerializationBinder : SerializationBinder
{
    /// <summary>
    /// Primitive and string types from the core library that a saved template may contain.
    /// </summary>
    private static readonly string[] AllowedSystemTypes = new string[] {
        "System.Byte", "System.Byte[]", "System.SByte", "System.Boolean", "System.Char",
        "System.Int16", "System.UInt16", "System.Int32", "System.UInt32",
        "System.Int64", "System.UInt64", "System.String"
    };

    /// <summary>
    /// Maps each type named in the stream to a real type, or throws so that deserialization stops.
    /// </summary>
    public override Type BindToType(string assemblyName, string typeName)
    {
        // Only the simple assembly name is compared, so version, culture and key in the stream
        // have no effect.
        string simpleName = new AssemblyName(assemblyName).Name;
        Assembly bioApiAssembly = typeof(BioAPI_BIR).Assembly;

        if (simpleName == bioApiAssembly.GetName().Name)
        {
            Type bioApiType = bioApiAssembly.GetType(typeName, false);
            // Any non-delegate type from the BioAPI assembly is accepted; delegate types are
            // refused.
            if (bioApiType != null && !typeof(Delegate).IsAssignableFrom(bioApiType))
                return bioApiType;
        }
        else if (simpleName == typeof(int).Assembly.GetName().Name && Array.IndexOf(AllowedSystemTypes, typeName) >= 0)
        {
            // Only reached for names in AllowedSystemTypes, so the lookup is made to throw if the
            // name cannot be resolved.
            return typeof(int).Assembly.GetType(typeName, true);
        }

        // Every type from any other assembly, or not on a list, ends up here.
        throw new SerializationException("Type not allowed in a template file: " + typeName);
    }
}

/// <summary>
/// Plain P/Invoke declarations into user32.dll.
/// </summary>
public class Win32API
{
    [DllImport("user32.dll", EntryPoint="MessageBox", CharSet=CharSet.Auto)]
    public static extern int MessageBox(int hWnd, String text, String caption, uint type);

     /// <summary>
     /// PostQuitMessage puts a quit message on the calling thread's queue, which ends the message
     /// loop run by Application.Run.
     /// </summary>
     [DllImport("user32.dll", EntryPoint="PostQuitMessage")]
    public static extern int PostQuitMessage(int nExitCode);		
}
