using System;
using System.Drawing;
using System.Windows.Forms;
namespace BelbeRa {
public class AccessSetupForm : Form {
 readonly DeviceConfig config; readonly CheckBox consent=new CheckBox(); readonly Label error=new Label(); readonly TextBox connection=new TextBox(); string link;
 /// <summary>
 /// AccessChanged fires after an apply or a revoke so listeners can reload the access state.
 /// </summary>
 public bool Applied; public event Action AccessChanged;
 /// <summary>
 /// A missing or unreadable icon is ignored; the window then keeps the default icon.
 /// </summary>
 public AccessSetupForm(DeviceConfig config){ this.config=config; Text="Tek izin · Otomatik bağlantı"; Font=new Font("Segoe UI",9F); AutoScaleMode=AutoScaleMode.Dpi; ClientSize=new Size(570,475); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen; BackColor=Color.White; try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
  Controls.Add(new Label{Text="VALVITOR İLETİŞİM · ERİŞİM İZNİ",Location=new Point(18,16),Size=new Size(535,28),Font=new Font(Font.FontFamily,12,FontStyle.Bold)});
  LinkLabel site=new LinkLabel{Text="www.yusufiletisim.example",Location=new Point(18,390),Size=new Size(330,22)}; site.LinkClicked+=delegate{try{BrandLinks.OpenWebsite();}catch(Exception ex){error.Text=ex.Message;}}; Controls.Add(site);
  Controls.Add(new Label{Text="Bu bilgisayarın ID’si: "+config.Id+"\nŞifre yazmanız gerekmez. Program güvenli bağlantı anahtarını otomatik oluşturur.", Location=new Point(18,52),Size=new Size(535,46)});
  Controls.Add(new Label{Text="Bağlantı bilgisini verdiğiniz teknisyen, program açıkken tekrar izin sorulmadan:\n• Ekranı görebilir; fare, klavye, dosya ve telefon USB/ADB erişimi kullanabilir.\n• Bilgisayar sesini dinleyebilir, mikrofonu açabilir ve ekranı kaydedebilir.\n• Bilgisayarı kilitleyebilir / yeniden başlatabilir. Telefonlara veri yazabilir.\n\nBağlantı bilgisini yalnızca güvendiğiniz teknisyenle paylaşın. Windows güvenlik\nizinleri ve telefon yazılımı yazma onayı ayrıca istenir. Birden çok telefonda\ncihaz seçilir. Bu izni Ayarlar menüsünden istediğinizde kapatabilirsiniz.", Location=new Point(18,102),Size=new Size(535,146)});
  consent.Text="Bu bilgisayar için yukarıdaki izinlerin tamamını veriyorum."; consent.SetBounds(18,253,535,30); Controls.Add(consent);
  connection.SetBounds(18,299,350,28);connection.ReadOnly=true;connection.Text="İzin verildiğinde bağlantı bilgisi hazırlanır."; Controls.Add(connection);
  // Enabled only after a successful apply, so link is set whenever this handler runs. Clipboard
  // failures are shown in the error label rather than thrown.
  Button copy=new Button{Text="Bağlantı bilgisini kopyala",Location=new Point(378,296),Size=new Size(174,34),Enabled=false}; copy.Click+=delegate{try{Clipboard.SetText(link);error.ForeColor=Color.DarkGreen;error.Text="Kopyalandı. Teknisyene gönderin; teknisyen Yapıştır ve bağlan düğmesini kullanır.";}catch(Exception ex){error.Text="Kopyalanamadı: "+ex.Message;}};Controls.Add(copy);
  error.SetBounds(18,344,535,52);error.ForeColor=Color.Firebrick; Controls.Add(error);
  Button save=new Button{Text="İzin ver ve hazırla",Location=new Point(374,417),Size=new Size(178,36)}; Button cancel=new Button{Text="Şimdi değil",Location=new Point(18,417),Size=new Size(110,36),DialogResult=DialogResult.Cancel};
  // The first click applies the access and turns this button into "Tamam"; every later click only
  // closes with OK, so AccessPolicy.Automatic runs at most once per dialog. If it throws, Applied
  // stays false and the user can retry.
  save.Click+=delegate{try{if(Applied){DialogResult=DialogResult.OK;Close();return;}link=AccessPolicy.Automatic(config,consent.Checked);Applied=true;if(AccessChanged!=null)AccessChanged();connection.Text=config.Id+" · Güvenli bağlantı bilgisi hazır";copy.Enabled=true;consent.Enabled=false;save.Text="Tamam";cancel.Text="Kapat";error.ForeColor=Color.DarkGreen;error.Text="Şifre otomatik oluşturuldu. Bağlantı bilgisini kopyalayıp teknisyene gönderin.";}catch(Exception ex){error.ForeColor=Color.Firebrick;error.Text=ex.Message;}};
  Controls.Add(save);Controls.Add(cancel);CancelButton=cancel;
  // The revoke button exists only while combinedAccess is set in the config. It closes with Abort,
  // which the FormClosing handler leaves untouched.
  if(Json.B(config.Values,"combinedAccess")){Button revoke=new Button{Text="Kalıcı erişimi kapat",Location=new Point(140,417),Size=new Size(185,36)};revoke.Click+=delegate{try{AccessPolicy.Revoke(config);if(AccessChanged!=null)AccessChanged();DialogResult=DialogResult.Abort;Close();}catch(Exception ex){error.ForeColor=Color.Firebrick;error.Text=ex.Message;}};Controls.Add(revoke);error.Text="Kalıcı erişim açık. İzin ver ve hazırla mevcut otomatik anahtarı korur; elle ayarlanan eski parolayı değiştirir.";}
  // Once access is applied, any close counts as OK, including Kapat, Escape or the title-bar X.
  // Only the revoke path keeps Abort, so the caller can tell a revoke from an apply.
  FormClosing+=delegate{if(Applied&&DialogResult!=DialogResult.Abort)DialogResult=DialogResult.OK;};
 }
}
}
