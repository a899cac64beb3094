/*
 * Shows the access setup dialog for a new DeviceConfig; exits with 0 on OK, 1 otherwise, or 2 if
 * another process already owns the named mutex.
 */
using System;
using System.Threading;
using System.Windows.Forms;
namespace BelbeRa {
internal static class AccessSetupProgram {
 [STAThread] static int Main(){
  bool owned;
  // The mutex is held until the dialog closes, so a concurrent launch gets owned false.
  using(Mutex m=new Mutex(true,@"Local\BelbeRa1-",out owned)){
   if(!owned){MessageBox.Show("Erişim izinlerini değiştirmek için açık Valvitor Uzaktan Destek programını kapatın veya programdaki Ayarlar menüsünü kullanın.","Valvitor Uzaktan Destek");return 2;}
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   DeviceConfig c=new DeviceConfig("");
   // Any result other than OK, including Cancel or closing the window, yields 1.
   using(AccessSetupForm f=new AccessSetupForm(c)) return f.ShowDialog()==DialogResult.OK?0:1;
  }
 }
}
}
