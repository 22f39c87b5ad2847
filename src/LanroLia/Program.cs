using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace KakaoFolder {
    public static class Program {
        // 아이콘 그림이 아직 없어 Windows 기본 프로그램 아이콘을 씁니다.
        public static readonly Icon AppIcon = SystemIcons.Application;
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new AutoMainForm(Store.Load(), args.Contains("--background")));
        }
    }
    // 무료판: 창을 닫으면 종료하고, 백그라운드 실행은 지원하지 않습니다.
    public static class Edition { public static bool SupportsBackground { get { return false; } } }
    public static class AppFont { public const string Family = "Malgun Gothic"; }
    // 제작자 채널 안내 띠. 아무것도 불러오지 않습니다.
    public class ChannelBanner : Panel {
        public ChannelBanner(string text) {
            Dock=DockStyle.Fill; BackColor=Color.FromArgb(241,245,250); Padding=new Padding(12);
            Controls.Add(new Label { Text=text ?? "깨톡 파일 분배기 제작자 채널 · 업데이트 소식과 사용 팁을 안내합니다.", Dock=DockStyle.Fill, ForeColor=Color.FromArgb(40,55,70) });
        }
    }
}
