/*
 * Edits a deep copy of the selection's custom area list, so nothing reaches the selection until
 * Save succeeds. Picking an entry in the combo box loads it into the name and player fields, pulls
 * its saved screenshot from disk into an in-memory cache keyed by id, and redraws the canvas with
 * one draggable box per visible player region. Boxes keep their positions as percentages of the
 * image and write back through getter and setter pairs into the current config. Screenshots come
 * from a file or a live window capture, stay in memory, and are written as PNG files only by Save.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorreRio.App.Models;
using DorreRio.App.Recognition;
using DorreRio.App.Services;

namespace DorreRio.App.Views;
public sealed class CustomAreaWindow : Window {
 /// <summary>
 /// originalIds records the ids present when the window opened, so CleanupDeletedImages can find
 /// the configs deleted since then.
 /// </summary>
 readonly GameSelection selection; readonly string imageDirectory; readonly List<CustomAreaConfig> configs; readonly string[] originalIds;
 readonly ComboBox choices = new() { MinWidth = 200, DisplayMemberPath = nameof(CustomAreaConfig.DisplayTitle) };
 readonly TextBox name = new() { Width = 180, Margin = new Thickness(6) }; readonly ComboBox players = new() { ItemsSource = new[] { 2, 3, 4 }, Width = 60, Margin = new Thickness(6) };
 /// <summary>
 /// The width stays at 1000 units, and Draw replaces the height with the image's aspect ratio; the
 /// Viewbox scales the whole canvas to the window.
 /// </summary>
 readonly Canvas canvas = new() { Width = 1000, Height = 600, Background = new SolidColorBrush(Color.FromRgb(29, 45, 54)) };
 /// <summary>
 /// The images cache also holds captures and opened files that are not yet saved, keyed by config
 /// Id.
 /// </summary>
 readonly TextBlock status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap }; readonly Dictionary<string, BitmapSource> images = new();
 /// <summary>
 /// The loading flag silences the field handlers while Load fills them; a non-null
 /// captureCancellation marks a capture in progress.
 /// </summary>
 CustomAreaConfig? current; bool loading; CancellationTokenSource? captureCancellation;
 public CustomAreaWindow(GameSelection selection, string root) {
  this.selection = selection; imageDirectory = Path.Combine(root, "CustomAreaImages");
  // The JSON round trip builds new config objects, so edits and deletions leave
  // selection.CustomAreas untouched until Save assigns this list back.
  configs = JsonSerializer.Deserialize<List<CustomAreaConfig>>(JsonSerializer.Serialize(selection.CustomAreas))!; originalIds = configs.Select(c => c.Id).ToArray();
  Title = "自定义出牌区域"; Width = 1040; Height = 760; MinWidth = 720; MinHeight = 540; WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = Brushes.White;
  var layout = new DockPanel { Margin = new Thickness(12) }; Content = layout;
  var top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); layout.Children.Add(top);
  top.Children.Add(choices); top.Children.Add(Button("新建", New)); top.Children.Add(Button("删除", Delete));
  top.Children.Add(new TextBlock { Text = "名称", VerticalAlignment = VerticalAlignment.Center }); top.Children.Add(name);
  top.Children.Add(new TextBlock { Text = "人数", VerticalAlignment = VerticalAlignment.Center }); top.Children.Add(players);
  top.Children.Add(Button("选取游戏窗口", async () => await Capture())); top.Children.Add(Button("打开截图", OpenImage)); top.Children.Add(Button("教程", Tutorial));
  var bottom = new DockPanel(); DockPanel.SetDock(bottom, Dock.Bottom); layout.Children.Add(bottom);
  var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; DockPanel.SetDock(actions, Dock.Right);
  bottom.Children.Add(actions); bottom.Children.Add(status);
  actions.Children.Add(Button("保存并选用", Save)); actions.Children.Add(Button("取消", Close));
  var viewbox = new Viewbox { Child = canvas, Stretch = Stretch.Uniform, Margin = new Thickness(4) }; layout.Children.Add(viewbox);
  choices.SelectionChanged += (_, _) => Load(choices.SelectedItem as CustomAreaConfig);
  name.TextChanged += (_, _) => { if (!loading && current is not null) current.Name = name.Text.Trim(); };
  // Changing the player count overwrites all four rectangles with defaults, so any manual
  // placement is lost.
  players.SelectionChanged += (_, _) => { if (!loading && current is not null && players.SelectedItem is int count) { current.PlayerCount = count; Defaults(); Draw(); } };
  // Setting SelectedItem fires Load, which sets current; if the list is empty, current stays null
  // and New creates a first config.
  Closed += (_, _) => captureCancellation?.Cancel(); RefreshChoices(); choices.SelectedItem = configs.FirstOrDefault(c => c.Id == selection.SelectedAreaId) ?? configs.FirstOrDefault(); if (current is null) New();
  status.Text = "拖动彩色区域调整位置，拖动右下角调整大小。框住各玩家的出牌位置，避开头像、按钮和自己的手牌。";
 }
 static Button Button(string text, Action action) { var button = new Button { Content = text, Margin = new Thickness(5), Padding = new Thickness(10, 6, 10, 6) }; button.Click += (_, _) => action(); return button; }
 void RefreshChoices() { choices.ItemsSource = null; choices.ItemsSource = configs; }
 void New() {
  // The number comes from the list size, so with two configs the new one is "区域 3", and names can
  // repeat after deletions.
  var created = current = new CustomAreaConfig { Name = "区域 " + (configs.Count + 1), PlayerCount = selection.Players }; configs.Add(created); Defaults(); RefreshChoices(); choices.SelectedItem = created;
 }
 void Defaults() { if (current is null) return; var defaults = PlatformRecognitionConfig.Default(current.PlayerCount, false); current.Top = defaults.Top; current.Left = defaults.Left; current.Right = defaults.Right; current.Bottom = defaults.Bottom; }
 /// <summary>
 /// current is cleared before reselecting, so when the list becomes empty the null selection leaves
 /// it null and the canvas and name are blanked by hand.
 /// </summary>
 void Delete() { if (current is null) return; configs.Remove(current); current = null; RefreshChoices(); choices.SelectedItem = configs.FirstOrDefault(); if (current is null) { canvas.Children.Clear(); name.Text = ""; } }
 void Load(CustomAreaConfig? value) {
  // Without the loading flag, assigning these controls would write the name back and reset the
  // regions through Defaults.
  current = value; if (value is null) return; loading = true; name.Text = value.Name; players.SelectedItem = value.PlayerCount; loading = false;
  // Disk is read only on a cache miss; a file that fails to read is ignored and the config is
  // drawn without a background.
  if (!images.ContainsKey(value.Id) && File.Exists(ImagePath(value.Id))) { try { images[value.Id] = ReadImage(ImagePath(value.Id)); } catch (Exception exception) when (exception is IOException or NotSupportedException or FileFormatException) { } }
  Draw();
 }
 /// <summary>
 /// Guid.Parse throws a FormatException if the Id is not a GUID; the "N" format gives 32 hex digits
 /// with no hyphens.
 /// </summary>
 string ImagePath(string id) => Path.Combine(imageDirectory, Guid.Parse(id).ToString("N") + ".png");
 /// <summary>
 /// OnLoad reads the whole file during EndInit, so the file is not held open and Save can overwrite
 /// it; freezing lets the bitmap cross threads.
 /// </summary>
 static BitmapSource ReadImage(string path) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(path); image.EndInit(); image.Freeze(); return image; }
 void Draw() {
  // For example, a 1920×1080 image gives a height of 1000·1080/1920 = 562.5; without an image the
  // height keeps its last value.
  canvas.Children.Clear(); if (current is null) return; if (images.TryGetValue(current.Id, out var bitmap)) { canvas.Height = 1000d * bitmap.PixelHeight / bitmap.PixelWidth; canvas.Children.Add(new Image { Source = bitmap, Width = canvas.Width, Height = canvas.Height, Stretch = Stretch.Fill }); }
  // Two players show the top and bottom boxes, three show left, right and bottom, and four show
  // all of them.
  if (current.PlayerCount is 2 or 4) Region("对家", Colors.Orange, () => current.Top, r => current.Top = r);
  if (current.PlayerCount >= 3) { Region("上家", Colors.DodgerBlue, () => current.Left, r => current.Left = r); Region("下家", Colors.LimeGreen, () => current.Right, r => current.Right = r); }
  Region("本人出牌", Colors.IndianRed, () => current.Bottom, r => current.Bottom = r);
  void Region(string title, Color color, Func<ImageRect> get, Action<ImageRect> set) {
   if (get().IsEmpty) return;
   var block = new Border { Background = new SolidColorBrush(Color.FromArgb(65, color.R, color.G, color.B)), BorderBrush = new SolidColorBrush(color), BorderThickness = new Thickness(2) };
   var grid = new Grid(); block.Child = grid;
   // The invisible move thumb fills the box so the whole area can be dragged; the title ignores
   // hits, and the resize thumb is added last so it sits on top.
   var move = new Thumb { Opacity = 0, Cursor = Cursors.SizeAll }; grid.Children.Add(move);
   grid.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 20, Margin = new Thickness(5), IsHitTestVisible = false });
   var resize = new Thumb { Width = 20, Height = 20, Background = new SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.SizeNWSE }; grid.Children.Add(resize);
   canvas.Children.Add(block);
   // Percentages become canvas units, so Left 10 on a 1000-wide canvas is placed at 100.
   void Place() { var rect = get(); Canvas.SetLeft(block, rect.Left * canvas.Width / 100); Canvas.SetTop(block, rect.Top * canvas.Height / 100); block.Width = rect.Width * canvas.Width / 100; block.Height = rect.Height * canvas.Height / 100; }
   move.DragDelta += (_, e) => {
    var rect = get();
    // The drag is converted to percent and clamped so the box stays inside; a box 30 wide can
    // start at most at 70.
    var left = Math.Clamp(rect.Left + e.HorizontalChange / canvas.Width * 100, 0, 100 - rect.Width);
    var topEdge = Math.Clamp(rect.Top + e.VerticalChange / canvas.Height * 100, 0, 100 - rect.Height);
    set(ImageRect.Xywh(left, topEdge, rect.Width, rect.Height)); Place();
   };
   // Size is kept between 3 percent and the distance to the right or bottom edge, so a box at Left
   // 80 can be at most 20 wide.
   resize.DragDelta += (_, e) => {
    var rect = get();
    set(ImageRect.Xywh(rect.Left, rect.Top, Math.Clamp(rect.Width + e.HorizontalChange / canvas.Width * 100, 3, 100 - rect.Left), Math.Clamp(rect.Height + e.VerticalChange / canvas.Height * 100, 3, 100 - rect.Top))); Place();
   };
   Place();
  }
 }
 void OpenImage() {
  if (current is null) return; var dialog = new OpenFileDialog { Filter = "游戏截图|*.png;*.jpg;*.jpeg;*.bmp" }; if (dialog.ShowDialog(this) != true) return;
  // The picked image is only cached; nothing is written until Save.
  try { images[current.Id] = ReadImage(dialog.FileName); Draw(); } catch (Exception exception) when (exception is IOException or NotSupportedException or FileFormatException) { status.Text = "无法打开这张截图，请选择其他图片。"; }
 }
 async Task Capture() {
  // The guard stops overlapping captures; the id is kept so the frame goes to the config that was
  // active at the start; the 15-second limit covers both picking and waiting.
  if (current is null || captureCancellation is not null) return; var selected = current.Id; using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(15)); captureCancellation = cancel;
  // stopped completes when the service reports that the session ended; asynchronous continuations
  // keep the callback from running the waiting code inline.
  IWindowCaptureSession? session = null; var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); string? stopReason = null;
  try {
   session = await new WindowsWindowCaptureService().PickAndStartAsync(new WindowInteropHelper(this).Handle, reason => { stopReason = reason; stopped.TrySetResult(); }, cancel.Token);
   // Polls every 320 ms off the UI thread until a frame arrives, then copies it into a frozen
   // 96-dpi Bgra32 bitmap; a timeout or a reported stop ends the loop with an exception.
   if (session is null) return; var bitmap = await Task.Run(async () => { while (true) { cancel.Token.ThrowIfCancellationRequested(); if (stopped.Task.IsCompleted) throw new WindowCaptureException(stopReason, null); using var frame = session.TryReadLatestFrame(); if (frame is not null) { var source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null, frame.Pixels.ToArray(), frame.Stride); source.Freeze(); return source; } await Task.Delay(320, cancel.Token); } }, cancel.Token);
   // The two portrait direction values map to a rotation in degrees; any other value leaves the
   // frame as it is.
   var rotation = selection.Direction switch {
    "竖屏正" => 270,
    "竖屏反" => 90,
    _ => 0
   };
   if (rotation != 0) {
    var rotated = new TransformedBitmap(bitmap, new RotateTransform(rotation)); rotated.Freeze(); bitmap = rotated;
   }
   // The image is stored under the starting id even if another config is now shown.
   images[selected] = bitmap; Draw();
  } catch (OperationCanceledException) { status.Text = "未取得窗口截图，可以重新选择。"; }
  catch (WindowCaptureException exception) { status.Text = exception.Message; }
  catch (Exception exception) when (exception is InvalidOperationException or COMException or ArgumentException or NotSupportedException) { status.Text = "无法取得窗口截图，请重新选择或打开截图文件。"; }
  finally { session?.Dispose(); captureCancellation = null; }
 }
 void Save() {
  // Every config must be valid, not only the current one.
  if (configs.Any(config => !config.IsValid)) { status.Text = "请先创建并设置有效区域。"; return; }
  // Only images of configs still in the list are written; if a write fails, the selection is left
  // unchanged, though earlier files may already be overwritten; DialogResult true closes the
  // window.
  try { Directory.CreateDirectory(imageDirectory); foreach (var pair in images.Where(p => configs.Any(c => c.Id == p.Key))) using (var stream = File.Create(ImagePath(pair.Key))) { var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(pair.Value)); encoder.Save(stream); } selection.CustomAreas = configs; selection.SelectedAreaId = current?.Id; if (current is not null) current.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); DialogResult = true; }
  catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { status.Text = "区域截图保存失败，请检查文件访问权限。"; }
 }
 /// <summary>
 /// Deletes the image files of configs that existed at open but were removed, ignoring files that
 /// cannot be deleted.
 /// </summary>
 public void CleanupDeletedImages() { foreach (var id in originalIds.Where(id => configs.All(c => c.Id != id))) try { File.Delete(ImagePath(id)); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
 void Tutorial() => MessageBox.Show(this, "1. 选择游戏窗口或打开一张完整游戏截图。竖向游戏请先在首页选择正确方向。\n2. 选择玩家人数，将彩色区域移到各玩家出牌的位置。\n3. 拖动右下角改变大小，尽量避开头像、文字、按钮和手牌。\n4. 保存并选用，回到首页开启“自定义出牌区域”，重新开始记牌。\n不同平台可以分别保存配置。", "区域设置教程", MessageBoxButton.OK, MessageBoxImage.Information);
}
