// Stand-in for the host framework TELTATRO.AppKit (dialogs): the properties dialog, the progress
// dialog of a background worker, and the items of a list to choose from.
namespace TELTATRO.AppKit
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Windows.Forms;

   using TELTATRO.CoreKit;

   public class DialogItem
   {
      private object mValue;
      private string mText;

      public DialogItem(object value, string text)
      {
         mValue = value;
         mText = text;
      }

      public DialogItem(object value)
         : this(value, Convert.ToString(value))
      {
      }

      public object Value { get { return mValue; } }

      public string Text { get { return mText; } }

      public override string ToString()
      {
         return mText;
      }
   }

   public class DialogItemList : List<DialogItem>
   {
      public DialogItem FindItemWithValue(object value)
      {
         return Find(item => Equals(item.Value, value));
      }
   }

   /// <summary>
   /// A modal dialog over a property bag; OK applies the bag's changes as one operation of the
   /// originator.
   /// </summary>
   public class Dialog : Form
   {
      private PropertyBag mPropertyBag;
      private Control mCaller;
      private IOperationOriginator mOnAcceptOperationOriginator;

      public Dialog()
      {
         FormBorderStyle = FormBorderStyle.FixedDialog;
         StartPosition = FormStartPosition.CenterParent;
         MinimizeBox = false;
         MaximizeBox = false;
         ShowInTaskbar = false;
      }

      public PropertyBag PropertyBag { get { return mPropertyBag; } set { mPropertyBag = value; } }

      public Control Caller { get { return mCaller; } set { mCaller = value; } }

      public IOperationOriginator OnAcceptOperationOriginator
      {
         get { return mOnAcceptOperationOriginator; }
         set { mOnAcceptOperationOriginator = value; }
      }

      public DialogResult Run(Control owner)
      {
         DialogResult result = ShowDialog(owner);
         if(result == DialogResult.OK && mOnAcceptOperationOriginator != null && mPropertyBag.Count > 0) {
            Operation op = mOnAcceptOperationOriginator.StartOperation(Text);
            mOnAcceptOperationOriginator.AddPropertyBagChanges(op, mPropertyBag);
            op.TryRunWithUI();
         }
         return result;
      }
   }

   /// <summary>
   /// One page a property, each with a text box for its value; a value that rows do not share
   /// shows blank, and only a text that the user changed is set on OK.
   /// </summary>
   public class PropertiesDialog : Dialog
   {
      private TabControl mPages = new TabControl();

      public PropertiesDialog()
      {
         Text = "Properties";
         ClientSize = new System.Drawing.Size(320, 150);
         mPages.Dock = DockStyle.Fill;
         FlowLayoutPanel buttons = new FlowLayoutPanel();
         buttons.Dock = DockStyle.Bottom;
         buttons.FlowDirection = FlowDirection.RightToLeft;
         buttons.Height = 34;
         Button cancel = new Button();
         cancel.Text = "Cancel";
         cancel.DialogResult = DialogResult.Cancel;
         Button ok = new Button();
         ok.Text = "OK";
         ok.DialogResult = DialogResult.OK;
         buttons.Controls.Add(cancel);
         buttons.Controls.Add(ok);
         AcceptButton = ok;
         CancelButton = cancel;
         Controls.Add(mPages);
         Controls.Add(buttons);
      }

      public void AddPage(string property)
      {
         TabPage page = new TabPage(property);
         page.Name = property;
         TextBox box = new TextBox();
         box.Name = property;
         box.Dock = DockStyle.Top;
         PropertyPath path = new PropertyPath("attribute", property);
         Load += delegate { box.Text = Convert.ToString(PropertyBag[path]); box.Modified = false; };
         FormClosing += delegate {
            if(DialogResult == DialogResult.OK && box.Modified) {
               PropertyBag[path] = box.Text;
            }
         };
         page.Controls.Add(box);
         mPages.TabPages.Add(page);
      }

      public TabPage FindPage(string name)
      {
         return mPages.TabPages[name];
      }

      public void SelectPage(string name)
      {
         mPages.SelectedTab = FindPage(name);
      }
   }

   /// <summary>
   /// Runs a background worker while showing what it does; closes with Cancel when cancelled or
   /// failed, and reports a failure.
   /// </summary>
   public class ThreadProgressDialog : Form
   {
      private BackgroundWorker mBackgroundWorker;
      private Label mStatus = new Label();
      private Button mCancel = new Button();
      private IProgress<string> mExecContext;

      public ThreadProgressDialog()
      {
         mExecContext = new Progress<string>(text => mStatus.Text = text);
         Text = "Progress";
         FormBorderStyle = FormBorderStyle.FixedDialog;
         StartPosition = FormStartPosition.CenterParent;
         ClientSize = new System.Drawing.Size(320, 80);
         ControlBox = false;
         mStatus.Dock = DockStyle.Top;
         mStatus.Height = 40;
         mCancel.Text = "Cancel";
         mCancel.Dock = DockStyle.Bottom;
         mCancel.Click += delegate { mBackgroundWorker.CancelAsync(); };
         Controls.Add(mStatus);
         Controls.Add(mCancel);
      }

      public IProgress<string> ExecContext { get { return mExecContext; } }

      public BackgroundWorker BackgroundWorker
      {
         get { return mBackgroundWorker; }
         set { mBackgroundWorker = value; }
      }

      public DialogResult Run(Control owner)
      {
         mBackgroundWorker.WorkerSupportsCancellation = true;
         mBackgroundWorker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
            if(e.Error != null) {
               UserAssistent ua = new UserAssistent();
               ua.Format("{0}", e.Error.Message);
               ua.ReportException();
            }
            DialogResult = e.Error != null || e.Cancelled ? DialogResult.Cancel : DialogResult.OK;
         };
         Shown += delegate { mBackgroundWorker.RunWorkerAsync(); };
         return ShowDialog(owner);
      }
   }
}
