/*
 * Shows a borderless, draggable dialog with three plan cards, a subscription key field, a footer
 * line and pay/close buttons, all tied to the owning MainForm. The constructor reads the owner's
 * current license to find the active plan index, builds the controls, and ends with Choose, which
 * sets the highlight, badges, pay button and footer text. Applying a key asks the owner to
 * activate it; on success the active index moves and Choose runs again. Paying opens the owner's
 * pay address with the selected plan name appended.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Continuum {

  // Подписка как окно: три карточки тарифов и ввод ключа.
  sealed class SubscriptionForm : Form {
    readonly MainForm owner;
    /// <summary>
    /// Index i of plans, names, prices and periods describes the same plan, so all four arrays must
    /// stay in the same order.
    /// </summary>
    readonly PlanCard[] plans = new PlanCard[3];
    readonly string[] names = { "Free", "Pro", "Plus" };
    readonly string[] prices = { "$0", "$2.99", "$5.99" };
    readonly string[] periods = { "бесплатно", "в месяц", "в месяц" };

    Label footer;
    RoundButton payButton;
    TextBox keyInput;

    Point dragStart;
    bool dragging;
    /// <summary>
    /// Index of the plan the license currently holds; it decides which card gets the "текущий"
    /// badge and whether the footer shows live license details.
    /// </summary>
    int current;

    /// <summary>
    /// Choose(current) at the end of the constructor overwrites this starting value.
    /// </summary>
    public string SelectedPlan = "Pro";

    public SubscriptionForm(MainForm owner) {
      this.owner = owner;
      FormBorderStyle = FormBorderStyle.None;
      StartPosition = FormStartPosition.CenterParent;
      ShowInTaskbar = false;
      BackColor = Ui.Toast;
      ForeColor = Ui.Text;
      Font = Ui.Font(9.5f);
      Size = new Size(600, 646);
      DoubleBuffered = true;
      // Form-level key preview lets Escape close the dialog even while the key field has focus.
      KeyPreview = true;

      LicenseInfo license = owner.CurrentLicense;
      // A plan name the lookup doesn't recognise falls back to index 0, the Free card.
      current = IndexOfPlan(license.Plan);

      Label title = new Label();
      title.Text = "Тарифные планы";
      title.Font = Ui.Font(13f, FontStyle.Bold);
      title.ForeColor = Ui.Text;
      title.BackColor = Color.Transparent;
      title.Bounds = new Rectangle(24, 22, 400, 28);
      title.MouseDown += StartDrag;
      title.MouseMove += MoveDrag;
      title.MouseUp += EndDrag;
      Controls.Add(title);

      Label hint = new Label();
      hint.Text = "Лимит считается на один файл";
      hint.ForeColor = Ui.Muted;
      hint.BackColor = Color.Transparent;
      hint.Bounds = new Rectangle(24, 54, 400, 20);
      hint.MouseDown += StartDrag;
      hint.MouseMove += MoveDrag;
      hint.MouseUp += EndDrag;
      Controls.Add(hint);

      // Cards are 120 px tall, so the y values 96, 220 and 344 leave a 4 px gap between them.
      MakeCard(0, "старт", "Файлы, буфер обмена и заметки", "До 512 МБ на один файл", 96);
      MakeCard(1, "популярный", "Всё из Free", "До 5 ГБ на один файл", 220);
      MakeCard(2, "максимум", "Всё из Pro", "До 20 ГБ на один файл", 344);

      Label keyLabel = new Label();
      keyLabel.Text = "Ключ подписки";
      keyLabel.ForeColor = Ui.Muted;
      keyLabel.BackColor = Color.Transparent;
      keyLabel.Font = Ui.Font(8.25f);
      keyLabel.Bounds = new Rectangle(24, 476, 300, 16);
      Controls.Add(keyLabel);

      keyInput = new TextBox();
      keyInput.BorderStyle = BorderStyle.None;
      keyInput.BackColor = Ui.Field;
      keyInput.ForeColor = Ui.Text;
      keyInput.Font = Ui.Font(9.5f);
      keyInput.CharacterCasing = CharacterCasing.Upper;
      // A free license puts no key in the field; any other license shows its stored key.
      keyInput.Text = license.IsFree ? "" : license.Key;
      keyInput.KeyDown += delegate(object sender, KeyEventArgs e) {
        // Suppressed, so Enter activates without leaving a line break in the multiline box.
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyKey(); }
      };
      RoundBox field = new RoundBox(keyInput);
      // RoundBox makes its box read-only and skips it in tab order; the key field takes typing.
      keyInput.ReadOnly = false;
      keyInput.TabStop = true;
      field.Bounds = new Rectangle(24, 494, 396, 42);
      Controls.Add(field);

      RoundButton apply = new RoundButton("Активировать");
      apply.Font = Ui.Font(9f, FontStyle.Bold);
      apply.Bounds = new Rectangle(430, 494, 146, 42);
      apply.Click += delegate { ApplyKey(); };
      Controls.Add(apply);

      footer = new Label();
      footer.ForeColor = Ui.Faint;
      footer.BackColor = Color.Transparent;
      footer.Font = Ui.Font(8.25f);
      footer.Bounds = new Rectangle(24, 546, 300, 38);
      Controls.Add(footer);

      RoundButton close = new RoundButton("Закрыть");
      close.Ghost = true;
      close.Font = Ui.Font(9f, FontStyle.Bold);
      close.Bounds = new Rectangle(330, 590, 106, 38);
      close.Click += delegate { Close(); };
      Controls.Add(close);

      payButton = new RoundButton("Оплатить");
      payButton.Primary = true;
      payButton.Font = Ui.Font(9f, FontStyle.Bold);
      payButton.Bounds = new Rectangle(446, 590, 130, 38);
      payButton.Click += delegate { Pay(); };
      Controls.Add(payButton);

      Choose(current);
      KeyDown += delegate(object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) Close();
      };
    }

    static int IndexOfPlan(string plan) {
      for (int i = 0; i < License.Plans.Length; i++) {
        if (string.Equals(License.Plans[i], plan, StringComparison.OrdinalIgnoreCase)) return i;
      }
      return 0;
    }

    void MakeCard(int index, string badge, string line1, string line2, int y) {
      PlanCard card = new PlanCard();
      card.PlanName = names[index];
      card.Badge = badge;
      card.Price = prices[index];
      card.Period = periods[index];
      card.Line1 = line1;
      card.Line2 = line2;
      card.Bounds = new Rectangle(24, y, 552, 120);
      card.Click += delegate { Choose(index); };
      plans[index] = card;
      Controls.Add(card);
    }

    void Choose(int index) {
      SelectedPlan = names[index];
      for (int i = 0; i < plans.Length; i++) {
        if (plans[i] == null) continue;
        plans[i].Selected = i == index;
        // The badge of the active plan is replaced by "текущий"; every other card gets back its
        // fixed badge, so the badge follows current after a key is applied.
        plans[i].Badge = i == current ? "текущий" : (i == 0 ? "старт" : (i == 1 ? "популярный" : "максимум"));
        plans[i].Invalidate();
      }

      // The Free plan keeps its button enabled under the caption "Не нужен", and Pay returns at
      // once for it; a paid plan enables the button only when the owner has a pay address.
      bool free = index == 0;
      bool allowed = !free && owner.PayAddress.Length > 0;
      if (payButton != null) {
        payButton.Text = free ? "Не нужен" : "Оплатить";
        payButton.Enabled = allowed || free;
      }
      footer.Text = Describe(index);
      // The missing-address note is added only for a paid plan that isn't already active.
      if (!free && index != current && owner.PayAddress.Length == 0) {
        footer.Text += "\nАдрес оплаты не задан: укажите его в файле pay.txt";
      }
    }

    string Describe(int index) {
      string words = "Выбрано: " + names[index] + " — " + prices[index] + " " + periods[index];
      // For the active plan the chosen-price text is replaced by the live license: its plan, its
      // Until date when the license isn't free and the date isn't empty, and the plan's limit text
      // on a second line.
      if (index == current) {
        LicenseInfo live = owner.CurrentLicense;
        words = "Текущий тариф: " + live.Plan;
        if (!live.IsFree && live.Until.Length > 0) words += " · до " + live.Until;
        words += "\n" + License.LimitText(live.Plan);
      }
      return words;
    }

    void ApplyKey() {
      string error;
      string key = keyInput.Text;
      LicenseInfo info = owner.ActivateLicense(key, out error);
      // A null result means activation failed; the owner's error text is shown, or a generic
      // message if it gave none.
      if (info == null) {
        footer.Text = error ?? "Ключ не подошёл.";
        return;
      }
      // The active index moves to the new license's plan, and Choose then moves the badge and
      // selects that card.
      current = IndexOfPlan(info.Plan);
      keyInput.Text = info.Key;
      Choose(current);
    }

    void Pay() {
      if (SelectedPlan == "Free") return;
      if (owner.PayAddress.Length == 0) return;
      // The plan name is passed as a query value, so choosing Plus appends "/pay?plan=Plus" to the
      // address.
      MainForm.OpenUrl(owner.PayAddress + "/pay?plan=" + SelectedPlan);
    }

    void StartDrag(object sender, MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) return;
      dragging = true;
      // The press point is stored in the form's coordinates, wherever on the label it was grabbed.
      dragStart = PointToClient(((Control)sender).PointToScreen(e.Location));
    }

    void MoveDrag(object sender, MouseEventArgs e) {
      if (!dragging) return;
      Point point = ((Control)sender).PointToScreen(e.Location);
      // The form is placed at the cursor's screen position minus the stored press point.
      Location = new Point(point.X - dragStart.X, point.Y - dragStart.Y);
    }

    void EndDrag(object sender, MouseEventArgs e) { dragging = false; }

    protected override void OnResize(EventArgs e) {
      base.OnResize(e);
      // The window region is rebuilt on every resize so the corners stay cut at radius 22.
      Ui.RoundRegion(this, 22);
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      // The border is inset by one pixel and drawn with radius 21 so it falls inside the radius-22
      // region; the size check skips drawing when the window is too small for that rectangle.
      Rectangle rect = new Rectangle(1, 1, Width - 3, Height - 3);
      if (rect.Width <= 0 || rect.Height <= 0) return;
      using (GraphicsPath path = Ui.Round(rect, 21))
      using (Pen line = new Pen(Ui.Line)) {
        e.Graphics.DrawPath(line, path);
      }
    }
  }
}
