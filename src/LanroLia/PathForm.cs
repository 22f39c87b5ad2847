/*
 * Dialogs for choosing a save folder. PathForm lays out a three-column grid with a folder box, a
 * browse button, and OK and Cancel. It closes with OK only when the overridable Problem check
 * returns null; otherwise the message is shown and the dialog stays open. AddRoomForm fills the
 * empty top row with a room-name combo box that offers open rooms not yet registered, and proposes
 * a folder under the default root that follows the name until the user edits the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace KakaoFolder {
    public class PathForm : Form {
        /// <summary>
        /// Row 0 is left empty for subclasses, row 1 holds the folder controls, and row 2 holds the
        /// buttons.
        /// </summary>
        protected readonly TableLayoutPanel grid = new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new Padding(16), ColumnCount=3, RowCount=3 };
        protected readonly TextBox folder = new TextBox { Dock=DockStyle.Fill };
        protected readonly Button ok = new Button { Text="확인", Size=new Size(100,31) };
        /// <summary>
        /// The text is trimmed, so a folder made only of spaces counts as empty in Problem.
        /// </summary>
        public string Folder { get { return folder.Text.Trim(); } }

        public PathForm(string title, string initial) {
            Text=title; Icon=Program.AppIcon; Font=new Font(AppFont.Family,10); BackColor=Color.White;
            Size=new Size(640,210); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; StartPosition=FormStartPosition.CenterParent;
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grid.RowStyles.Add(new RowStyle(SizeType.AutoSize)); grid.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            folder.Text=initial ?? "";
            var browse=new Button { Text="찾기", Size=new Size(84,28) };
            // The browser starts at the current text, and the box changes only when the user
            // confirms a choice.
            browse.Click += delegate { using (var d=new FolderBrowserDialog { SelectedPath=Folder }) if (d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath; };
            grid.Controls.Add(new Label { Text="저장 폴더", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft },0,1); grid.Controls.Add(folder,1,1); grid.Controls.Add(browse,2,1);
            var cancel=new Button { Text="취소", Size=new Size(100,31), DialogResult=DialogResult.Cancel };
            // OK has no DialogResult of its own, so the form stays open until Problem passes.
            ok.Click += delegate { string problem=Problem(); if (problem!=null) MessageBox.Show(this,problem,Text); else DialogResult=DialogResult.OK; };
            var buttons=new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft, Padding=new Padding(0,12,0,0) };
            // The right-to-left flow puts Cancel at the right edge and OK to its left.
            buttons.Controls.Add(cancel); buttons.Controls.Add(ok); grid.Controls.Add(buttons,0,2); grid.SetColumnSpan(buttons,3);
            Controls.Add(grid); AcceptButton=ok; CancelButton=cancel;
        }
        protected virtual string Problem() { return Folder.Length==0 ? "저장 폴더를 입력하거나 ‘찾기’로 선택해 주세요." : null; }
    }

    public class AddRoomForm : PathForm {
        readonly ComboBox names = new ComboBox { Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDown };
        public string RoomName { get { return names.Text.Trim(); } }

        public AddRoomForm(ICollection<string> openNames, Settings settings) : base("채팅방 추가", "") {
            // The extra height makes room for the room row that the base class leaves empty.
            ok.Text="추가"; Height+=40;
            // Offers only open rooms that have no rule yet, matched by exact name and sorted.
            names.Items.AddRange(openNames.Where(n=>!settings.Rooms.Any(r=>r.Name==n)).OrderBy(n=>n).ToArray());
            string proposed="";
            names.TextChanged += delegate {
                // The folder follows the name only while it still equals the last proposal; once
                // the user types a different folder, name changes leave it alone. Example: picking
                // 동창: 모임 proposes DestinationRoot\동창_ 모임.
                if (Folder!=proposed) return;
                folder.Text=proposed=RoomName.Length==0 ? "" : Path.Combine(settings.DestinationRoot,Store.RoomFolderName(RoomName));
            };
            grid.Controls.Add(new Label { Text="채팅방", Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft },0,0); grid.Controls.Add(names,1,0);
        }
        /// <summary>
        /// The room name is checked before the folder, so its message appears first.
        /// </summary>
        protected override string Problem() { return RoomName.Length==0 ? "열린 채팅방을 고르거나 방 이름을 입력해 주세요." : base.Problem(); }
    }
}
