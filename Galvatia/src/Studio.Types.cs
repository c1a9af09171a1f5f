/*
 * Holds the Studio form's nested helper types, its update check and its closing handlers.
 * CheckUpdates runs FetchLatestRelease on a worker thread, which reads the release feed and
 * validates it through PulseRelease.Parse. It then stores the result in availableRelease and shows
 * it in the status label, download button, tray balloon or a dialog; DownloadUpdate later acts on
 * that stored release. On closing, RestoreFansOnClosing hands every manually controlled fan back
 * and cancels the close on the first failure; once the form has closed, ShutDownOnClosed stops the
 * timer and NVML. The remaining classes are custom-painted controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

partial class Studio : Form {
 /// <summary>
 /// Both readings return the raw string from hardware.Send; the two methods differ only in the
 /// first argument.
 /// </summary>
 private string ReadCpuTemperature() => hardware.Send(6, 0, 0, 0);
 private string ReadFanTable() => hardware.Send(5, 0, 0, 0);
 private sealed class PulseRelease {
  public Version Version;
  public string Hash;
  public bool Installer;
  /// <summary>
  /// For version 2.4.1 this gives "Pulse1993-2.4.1-x64.msi" for an installer and
  /// "Pulse1993-2.4.1-Windows-x64.zip" otherwise.
  /// </summary>
  public string FileName { get { return "Pulse1993-" + Version + (Installer ? "-x64.msi" : "-Windows-x64.zip"); } }
  public static PulseRelease Parse(string json) {
   var fields = new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(json);
   Version version; string text;
   if(fields==null || !fields.TryGetValue("version", out text) || !Version.TryParse(text, out version) || version.Build<0 || version.Revision!=-1 || version.ToString()!=text || !fields.TryGetValue("sha256", out text) || text==null || !Regex.IsMatch(text,"^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Versão inválida.");
   // When installerSha256 is present, its hash replaces sha256 and the MSI file name is chosen;
   // sha256 is still required and validated above.
   string installer; bool has = fields.TryGetValue("installerSha256", out installer);
   if(has && (installer==null || !Regex.IsMatch(installer,"^[a-fA-F0-9]{64}$"))) throw new InvalidDataException("Instalador inválido.");
   return new PulseRelease{Version=version, Hash=has?installer:text, Installer=has};
  }
 }
 private static PulseRelease FetchLatestRelease() {
  var request = (HttpWebRequest)WebRequest.Create("https://updates.example/updates/latest.json");
  // Redirects are not followed, and each wait is capped at twelve seconds.
  request.Timeout = 12000; request.ReadWriteTimeout = 12000; request.AllowAutoRedirect = false;
  // Bypasses every cache so each check reads the current feed.
  request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
  using(var response=(HttpWebResponse)request.GetResponse())
  using(var reader=new StreamReader(response.GetResponseStream())) return PulseRelease.Parse(reader.ReadToEnd());
 }
 private async Task CheckUpdates(bool manual) {
  // The flag stops overlapping checks; the finally block clears it even after the early returns
  // below. A failed automatic check stays silent, while a failed manual check reports the failure
  // in the label.
  if(checkingUpdate || IsDisposed) return;
  checkingUpdate=true;
  if(manual) updateStatus.Text="Consultando atualizações…";
  try {
   PulseRelease release = await Task.Run(FetchLatestRelease);
   // The form may have been closed while the request was pending.
   if(IsDisposed || Disposing) return;
   // Clearing availableRelease when no newer release is found makes DownloadUpdate do nothing.
   availableRelease = IsNewer(release) ? release : null;
   downloadUpdate.Visible = availableRelease!=null;
   if(availableRelease==null) { updateStatus.Text="O Pulse está atualizado · " + edition; return; }
   string version=release.Version.ToString();
   updateStatus.Text="Atualização disponível: " + version;
   // Automatic checks announce each version only once, and announcedVersion keeps it across
   // checks; manual checks only change the label.
   if(!manual && announcedVersion!=version) {
    announcedVersion=version;
    // A hidden or minimized window gets a ten-second tray balloon instead of a modal question.
    if(!Visible || WindowState==FormWindowState.Minimized) tray.ShowBalloonTip(10000,"Pulse 1993 · Atualização","A versão " + version + " está disponível. Clique para baixar.",ToolTipIcon.Info);
    else if(MessageBox.Show(this,"A versão "+version+" está disponível. Deseja baixar o pacote agora?","Atualização do Pulse 1993",MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk)==DialogResult.Yes) await DownloadAvailableUpdate();
   }
  } catch(Exception) { if(!IsDisposed && manual) updateStatus.Text="Não foi possível verificar. Tente novamente."; }
  finally { checkingUpdate=false; }
 }
 private async void DownloadUpdate() {
  // Does nothing until a check has found a newer release.
  if(availableRelease==null) return;
  ShowFull();
  await DownloadAvailableUpdate();
 }
 private void RestoreFansOnClosing(object sender, FormClosingEventArgs e) {
  stopEffects=true;
  // Loops over a copy, so changes to manual during Restore cannot break the loop. The first
  // failure cancels the close and leaves the remaining fans untouched.
  foreach(int i in new List<int>(manual)) {
   try { Restore(i); } catch(Exception ex) { e.Cancel=true; MessageBox.Show("Falha ao restaurar controle automático: "+ex.Message); return; }
  }
 }
 private void ShutDownOnClosed(object sender, FormClosedEventArgs e) {
  // The timer stops first so no further ticks are raised while the open handles are cleared and
  // NVML is shut down.
  timer.Stop();
  opened.Clear();
  // NVML is shut down only if it was started.
  if(nvmlStarted) nvmlShutdown();
 }
 private sealed class WidgetPlacement {
  public WidgetType Type; public Point Position;
  public WidgetPlacement(WidgetType type, Point position) { Type=type; Position=position; }
 }
 private sealed class IntegratedLight {
  public string Name; public Func<Color,Task> Apply; public override string ToString() { return Name; }
 }
 private sealed class SmoothPanel : Panel {
  public SmoothPanel() { DoubleBuffered=true; ResizeRedraw=true; }
 }
 // The side navigation selects the pages, so the deck shows no tab headers of its own.
 private sealed class PageDeck : TabControl {
  /// <summary>
  /// Flat buttons with a fixed item height of one pixel collapse the header strip.
  /// </summary>
  public PageDeck() { Appearance=TabAppearance.FlatButtons; ItemSize=new Size(0,1); SizeMode=TabSizeMode.Fixed; }
 }
 private sealed class ScreenPage : TabPage {
  public ScreenPage(string title) : base(title) { }
 }
 /// <summary>
 /// Shows the clock and calendar widget cards side by side, scaled down to fit the panel width.
 /// </summary>
 private sealed class TimePanel : Panel {
  bool clock, calendar;
  public TimePanel() { DoubleBuffered=true; ResizeRedraw=true; Size=new Size(400,225); }
  /// <summary>
  /// The panel hides itself when neither card is enabled.
  /// </summary>
  public void Configure(bool clock, bool calendar) { this.clock=clock; this.calendar=calendar; Visible=clock||calendar; Invalidate(); }
  public void UpdateTime() { Invalidate(); }
  protected override void OnPaint(PaintEventArgs e) {
   base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; DateTime now=DateTime.Now;
   // The drawers paint the clock card at x 522 and the calendar at x 708; each is moved to the next
   // free place from the left.
   float scale=Math.Min(1f,Width/((clock?186f:0)+(calendar?212f:0)+1));
   g.ScaleTransform(scale,scale);
   // After the clock is drawn, the net shift of +186 moves the origin past its card, so the
   // calendar follows it; without the clock, the calendar starts at the left.
   if(clock) { g.TranslateTransform(-512,0); WidgetClock(g,now); g.TranslateTransform(512+186,0); }
   if(calendar) { g.TranslateTransform(-698,0); WidgetCalendar(g,now); }
  }
 }
 private enum WidgetType { CpuLoad, GpuLoad, GpuTemperature, CpuTemperature, Clock, Calendar, CpuPeak, GpuPeak }
 private sealed class InstalledWidget { }
 /// <summary>
 /// Sequential layout keeps the field order for native interop.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct Usage { public uint gpu, memory; }
 [StructLayout(LayoutKind.Sequential)] private struct FanRpm { public uint version, fan, speed; }
 private static class LightRuntime {
  // Profiles and the current lights are stored in the JavaScriptSerializer form that ReadDraft reads.
  public static string SerializeLegacy(Dictionary<string,LightChoice> draft) { return new JavaScriptSerializer().Serialize(draft); }
  // Older profiles kept only fixed colours, so a packed colour becomes the static effect.
  public static string ColorName(int rgb) { return "Estática"; }
 }
 private static class PulseLighting { public const int PulsarPink = 0xFF4FA3; }
 private static class HttpReply {
  // The HTTP status of a refused request, or 0 when there was no HTTP answer.
  public static int StatusCode(WebResponse response) { var http=response as HttpWebResponse; return http==null ? 0 : (int)http.StatusCode; }
 }
 /// <summary>
 /// 409 is the HTTP Conflict status, in the same form that HttpReply.StatusCode returns.
 /// </summary>
 const int ChromaConflict = 409;
 public sealed class LightChoice { public string Mode { get; set; } public int Rgb { get; set; } }
 public sealed class LegacyLights { public string Effect { get; set; } public Dictionary<string,int> Colors { get; set; } }
 private sealed class Wordmark : Panel {
  public Wordmark() { DoubleBuffered=true; }
  protected override void OnPaint(PaintEventArgs e) {
   base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
   using(var brush=new SolidBrush(mint))
   using(var brandFont=new Font(brandFamily,37f,FontStyle.Regular,GraphicsUnit.Pixel)) {
    g.DrawString("Pulse",brandFont,brush,0f,-3f,StringFormat.GenericTypographic);
    // The state is saved so that the translation, 0.71 scale and skew apply only to the digits and
    // are undone by Restore.
    var state=g.Save(); g.TranslateTransform(8f,46f); g.ScaleTransform(.71f,.71f);
    // The negative shear slants the segments like a digital display.
    using(var skew=new Matrix(1f,0f,-.09f,1f,0f,0f)) g.MultiplyTransform(skew);
    // Index n is the segment for bit n in a 13x20 cell: top, upper right, lower right, bottom,
    // lower left, upper left, then middle.
    var segments=new[]{new Rectangle(2,0,9,2),new Rectangle(11,2,2,7),new Rectangle(11,11,2,7),new Rectangle(2,18,9,2),new Rectangle(0,11,2,7),new Rectangle(0,2,2,7),new Rectangle(2,9,9,2)};
    var glyphs=new[]{6,111,111,79};
    // Each glyph fills the segments whose bits are set, then moves 16 units right for the next
    // one.
    for(int x=0;x<glyphs.Length;x++) { int bits=glyphs[x]; for(int bit=0;bit<7;bit++) if((bits&(1<<bit))!=0) g.FillRectangle(brush,segments[bit]); g.TranslateTransform(16,0); }
    g.Restore(state);
   }
  }
 }
 private sealed class GlassButton : Button {
  public bool Selected;
  private bool hover;
  public GlassButton() { FlatStyle=FlatStyle.Flat; FlatAppearance.BorderSize=0; Width=148; Height=42; Margin=new Padding(0,2,0,2); Cursor=Cursors.Hand; DoubleBuffered=true; }
  protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover=true; Invalidate(); }
  protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover=false; Invalidate(); }
  protected override void OnPaint(PaintEventArgs e) {
   Graphics g=e.Graphics; g.Clear(rail); g.SmoothingMode=SmoothingMode.AntiAlias;
   // The rectangle is inset one pixel so the two-pixel focus border is not clipped.
   Rectangle r=new Rectangle(1,1,Width-3,Height-3);
   using(var path=new GraphicsPath()) {
    // Four 21-unit arcs, one per corner, give the rounded outline.
    path.AddArc(r.Left,r.Top,21,21,180,90); path.AddArc(r.Right-21,r.Top,21,21,270,90); path.AddArc(r.Right-21,r.Bottom-21,21,21,0,90); path.AddArc(r.Left,r.Bottom-21,21,21,90,90); path.CloseFigure();
    // On hover the unselected fill lightens from (42,49,60) to (55,63,74).
    Color color = Selected ? Studio.Mix(SelectedNavColor(),mint,16) : Color.FromArgb(hover?55:42,hover?63:49,hover?74:60);
    using(var fill=new LinearGradientBrush(r,color,Selected ? SelectedNavColor() : surface,90)) g.FillPath(fill,path);
    // Focus doubles the border width.
    using(var border=new LinearGradientBrush(r,Selected?mint:Color.FromArgb(125,145,153),Color.FromArgb(47,61,74),70)) using(var pen=new Pen(border,Focused?2:1)) g.DrawPath(pen,path);
   }
   using(var text=new SolidBrush(Selected?mint:ink)) using(var font=new Font(brandFamily,13f,FontStyle.Regular,GraphicsUnit.Pixel)) using(var format=new StringFormat{LineAlignment=StringAlignment.Center}) g.DrawString(Text,font,text,new RectangleF(13,0,Width-19,Height),format);
   // The focus rectangle is drawn only when Windows asks for keyboard cues.
   if(Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g,new Rectangle(7,6,Width-14,Height-12),ink,rail);
  }
 }
}
