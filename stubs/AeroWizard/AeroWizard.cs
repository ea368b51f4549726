// Stand-in for the AeroWizard library, which no registry serves: a plain wizard with only the
// members the Setup Wizard uses. The title and its icon stand above the page, the page's Text is
// its heading, and Back, Next (Finish on the last page) and Cancel stand below it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace AeroWizard
{
  public class WizardPageConfirmEventArgs : EventArgs
  {
    public WizardPageConfirmEventArgs(WizardPage page)
    {
      Page = page;
    }

    public WizardPage Page { get; private set; }

    /// <summary>Set by a Commit handler to keep the page.</summary>
    public bool Cancel { get; set; }
  }

  public class WizardPage : Panel
  {
    bool allowBack = true, allowNext = true, allowCancel = true, showCancel = true;

    public event EventHandler<WizardPageConfirmEventArgs> Commit;

    internal WizardControl Owner;

    bool Set(ref bool field, bool value)
    {
      field = value;
      Owner?.UpdateButtons();
      return value;
    }

    public bool AllowBack { get { return allowBack; } set { Set(ref allowBack, value); } }
    public bool AllowNext { get { return allowNext; } set { Set(ref allowNext, value); } }
    public bool AllowCancel { get { return allowCancel; } set { Set(ref allowCancel, value); } }
    public bool ShowCancel { get { return showCancel; } set { Set(ref showCancel, value); } }

    /// <summary>A suppressed page is passed over by Back and Next.</summary>
    public bool Suppress { get; set; }

    [Browsable(true)]
    public override string Text
    {
      get { return base.Text; }
      set { base.Text = value; Owner?.UpdateButtons(); }
    }

    internal bool RaiseCommit()
    {
      var args = new WizardPageConfirmEventArgs(this);
      Commit?.Invoke(this, args);
      return !args.Cancel;
    }
  }

  public class WizardControl : Control, ISupportInitialize
  {
    readonly PictureBox titleIcon = new PictureBox { Location = new Point(8, 8), Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom };
    readonly Label titleLabel = new Label { Location = new Point(48, 12), AutoSize = true };
    readonly Label headerLabel = new Label { Location = new Point(48, 44), AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 14F) };
    readonly Panel pageArea = new Panel();
    readonly Button backButton = new Button { Text = "Back", Name = "backButton" };
    readonly Button nextButton = new Button { Text = "Next", Name = "nextButton" };
    readonly Button cancelButton = new Button { Text = "Cancel", Name = "cancelButton" };
    readonly List<WizardPage> history = new List<WizardPage>();
    WizardPage selectedPage;

    public WizardControl()
    {
      Pages = new PageCollection(this);
      Controls.AddRange(new Control[] { titleIcon, titleLabel, headerLabel, pageArea, backButton, nextButton, cancelButton });
      backButton.Click += (sender, e) => PreviousPage();
      nextButton.Click += (sender, e) => NextPage();
      cancelButton.Click += (sender, e) => Cancelling?.Invoke(this, new CancelEventArgs());
      LayoutParts();
    }

    public event EventHandler SelectedPageChanged;
    public event CancelEventHandler Cancelling;
    public event EventHandler Finished;

    public PageCollection Pages { get; private set; }

    public string Title { get { return titleLabel.Text; } set { titleLabel.Text = value; } }

    public Icon TitleIcon
    {
      get { return titleIcon.Tag as Icon; }
      set { titleIcon.Tag = value; titleIcon.Image = value?.ToBitmap(); }
    }

    public WizardPage SelectedPage
    {
      get { return selectedPage; }
      private set
      {
        if (selectedPage != null)
          selectedPage.Visible = false;
        selectedPage = value;
        if (value != null)
        {
          value.Visible = true;
          value.BringToFront();
        }
        UpdateButtons();
        SelectedPageChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
      LayoutParts();
      base.OnLayout(levent);
    }

    void LayoutParts()
    {
      pageArea.SetBounds(40, 80, Math.Max(0, Width - 48), Math.Max(0, Height - 136));
      cancelButton.SetBounds(Width - 96, Height - 48, 88, 36);
      nextButton.SetBounds(Width - 192, Height - 48, 88, 36);
      backButton.SetBounds(Width - 288, Height - 48, 88, 36);
    }

    internal void AddPage(WizardPage page)
    {
      page.Owner = this;
      page.Dock = DockStyle.Fill;
      page.Visible = false;
      pageArea.Controls.Add(page);
      if (selectedPage == null)
        SelectedPage = page;
    }

    WizardPage FollowingPage(WizardPage page)
    {
      return Pages.Skip(Pages.IndexOf(page) + 1).FirstOrDefault(p => !p.Suppress);
    }

    internal void UpdateButtons()
    {
      var page = selectedPage;
      if (page == null)
        return;
      headerLabel.Text = page.Text;
      backButton.Enabled = page.AllowBack && history.Count > 0;
      nextButton.Enabled = page.AllowNext;
      nextButton.Text = FollowingPage(page) == null ? "Finish" : "Next";
      cancelButton.Visible = page.ShowCancel;
      cancelButton.Enabled = page.AllowCancel;
    }

    /// <summary>Commits the page, then shows the next page that is not suppressed, or finishes.</summary>
    public void NextPage()
    {
      if (selectedPage == null || !selectedPage.AllowNext || !selectedPage.RaiseCommit())
        return;
      var next = FollowingPage(selectedPage);
      if (next == null)
      {
        Finished?.Invoke(this, EventArgs.Empty);
        return;
      }
      history.Add(selectedPage);
      SelectedPage = next;
    }

    public void PreviousPage()
    {
      if (history.Count == 0 || !selectedPage.AllowBack)
        return;
      var previous = history.Last();
      history.RemoveAt(history.Count - 1);
      SelectedPage = previous;
    }

    public void BeginInit()
    {
    }

    public void EndInit()
    {
      UpdateButtons();
    }

    public class PageCollection : Collection<WizardPage>
    {
      readonly WizardControl owner;

      internal PageCollection(WizardControl owner)
      {
        this.owner = owner;
      }

      protected override void InsertItem(int index, WizardPage item)
      {
        base.InsertItem(index, item);
        owner.AddPage(item);
      }
    }
  }
}
