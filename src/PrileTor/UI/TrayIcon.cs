/*
 * Puts a notification-area icon with a context menu in front of AppRuntime. The caller supplies
 * the open and quit actions. Other items call runtime methods directly. The icon subscribes to
 * runtime.Changed so the two toggle items keep labels that match runtime.State. Dispose undoes the
 * subscription and removes the icon.
 */
using System.Windows;
using System.Windows.Forms;
using WELVORO.Windows.Runtime;
using Drawing=System.Drawing;
namespace WELVORO.Windows.UI;
internal sealed class TrayIcon:IDisposable
{
 private readonly NotifyIcon _icon;
 private readonly Drawing.Icon _brandIcon;
 private readonly ContextMenuStrip _menu=new();
 private readonly ToolStripMenuItem _visible;
 private readonly ToolStripMenuItem _pause;
 private readonly AppRuntime _runtime;
 public TrayIcon(AppRuntime runtime,Action open,Action quit)
 {
  _runtime=runtime;
  // The stream and loaded icon are released when these blocks end. Only the clone is kept, owned
  // here and freed in Dispose.
  using(var stream=System.Windows.Application.GetResourceStream(new System.Uri("pack://application:,,,/PrileTor;component/Resources/Brand/App.ico")).Stream)
  using(var brand=new Drawing.Icon(stream))
  _brandIcon=(Drawing.Icon)brand.Clone();
  _menu.Items.Add("打开主界面",null,(_,_)=>open());
  // This starting label is replaced by the Refresh call at the end of the constructor.
  _visible=new ToolStripMenuItem("隐藏跟随窗",null,(_,_)=>runtime.ToggleVisible());
  _pause=new ToolStripMenuItem("暂停轮换",null,(_,_)=>runtime.TogglePause());
  _menu.Items.Add(_visible);_menu.Items.Add(_pause);
  _menu.Items.Add("客户端设置…",null,(_,_)=>runtime.OpenSettings());
  _menu.Items.Add(new ToolStripSeparator());
  _menu.Items.Add("退出登录",null,(_,_)=>runtime.LogoutFromNative());
  _menu.Items.Add(new ToolStripSeparator());_menu.Items.Add("退出客户端",null,(_,_)=>quit());
  _icon=new NotifyIcon{Text="如影随形背单词",Icon=_brandIcon,ContextMenuStrip=_menu,Visible=true};
  // A left click opens the main window, and right clicks are left to the context menu. Refresh
  // runs once here so the labels are right before any Changed event fires.
  _icon.MouseClick+=(_,e)=>{if(e.Button==MouseButtons.Left)open();};runtime.Changed+=Refresh;Refresh();
 }
 /// <summary>
 /// Each label names what a click will do: while the floating window is enabled it offers hiding
 /// it, and while paused it offers resuming.
 /// </summary>
 private void Refresh(){_visible.Text=_runtime.State.FloatingWindowEnabled?"隐藏跟随窗":"显示跟随窗";_pause.Text=_runtime.State.Paused?"继续轮换":"暂停轮换";}
 /// <summary>
 /// Unsubscribing first stops the runtime from relabelling disposed menu items. The icon is hidden
 /// before disposal so it leaves the tray at once.
 /// </summary>
 public void Dispose(){_runtime.Changed-=Refresh;_icon.Visible=false;_icon.Dispose();_menu.Dispose();_brandIcon.Dispose();}
}
