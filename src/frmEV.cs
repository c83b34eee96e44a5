/*
 * Shows a vector drawing file in a window, page by page, and exports it. readData parses the whole
 * file into parallel arrays indexed by record and records in pageHead where each page starts. draw
 * then replays the records of one page, or of every page when allpage is set, scaled to fit a
 * given rectangle. The same draw call serves the screen, the clipboard, image files and printing,
 * which swap iPage in and out around it. Menu handlers and the timer change iPage or allpage, call
 * showPageNo so the page counter and the enabled menu items follow, and invalidate the picture box
 * to repaint.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Resources;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ELview
{
  public class frmEV : System.Windows.Forms.Form
  {
    /// <summary>
    /// Capacity of the per-page arrays; pageHead has one more slot so the end index of the last
    /// page fits. A file with more page headers than this throws inside readData, which then shows
    /// no pages.
    /// </summary>
    private const int MAXPAGE = 1000;
    private System.Windows.Forms.MainMenu mainMenu;
    private System.Windows.Forms.MenuItem menuFile;
    private System.Windows.Forms.MenuItem menuReload;
    private System.Windows.Forms.MenuItem menuOpen;
    private System.Windows.Forms.MenuItem menuSave;
    private System.Windows.Forms.MenuItem menuSaveAll;
    private System.Windows.Forms.MenuItem menuJPEG;
    private System.Windows.Forms.MenuItem menuGIF;
    private System.Windows.Forms.MenuItem menuPNG;
    private System.Windows.Forms.MenuItem menuTIFF;
    private System.Windows.Forms.MenuItem menuBMP;
    private System.Windows.Forms.MenuItem menuPrint;
    private System.Windows.Forms.MenuItem menuExit;
    private System.Windows.Forms.MenuItem menuPage;
    private System.Windows.Forms.MenuItem menuNext;
    private System.Windows.Forms.MenuItem menuPrev;
    private System.Windows.Forms.MenuItem menuFirst;
    private System.Windows.Forms.MenuItem menuLast;
    private System.Windows.Forms.MenuItem menuAll;
    private System.Windows.Forms.MenuItem menuClip;
    private System.Windows.Forms.MenuItem menuResume;
    private System.Windows.Forms.MenuItem menuHalt;
    private System.Windows.Forms.MenuItem menuFast;
    private System.Windows.Forms.MenuItem menuSlow;
    private System.Windows.Forms.MenuItem menuHelp;
    private System.Windows.Forms.MenuItem menuManual;
    private System.Windows.Forms.MenuItem menuInfo;
    private System.Windows.Forms.MenuItem menuVersion;
    private System.Windows.Forms.MenuItem menuPageNo;
    private System.Windows.Forms.MenuItem menuSep0;
    private System.Windows.Forms.MenuItem menuSep1;
    private System.Windows.Forms.MenuItem menuSep2;
    private System.Windows.Forms.MenuItem menuSep3;
    private System.Windows.Forms.MenuItem menuSep4;
    private System.Windows.Forms.SaveFileDialog saveFileDialog;
    private System.Windows.Forms.OpenFileDialog openFileDialog;
    private System.Windows.Forms.PrintDialog printDialog;
    private System.Windows.Forms.PictureBox picEV;
    private System.Drawing.Printing.PrintDocument printDocument;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Timer Timer;
    /// <summary>
    /// Set by -e on the command line: true switches menus and messages to English and hides the
    /// manual, whose text exists only in Japanese.
    /// </summary>
    private static bool Lang=false;
    /// <summary>
    /// Set by -wave on the command line: the page animation starts as soon as the form loads.
    /// </summary>
    private static bool Wave=false;
    /// <summary>
    /// Drawing file to show, relative to the current directory unless a path is given; static so
    /// Main can set it before the form exists.
    /// </summary>
    private static string Filename="out.ev2";
    /// <summary>
    /// Record arrays, one row per line of the file: idsData holds the record kind, posData up to
    /// eight coordinates, rgbData up to twelve colour bytes (four RGB triples) and strData the text
    /// of a text record.
    /// </summary>
    private int[] idsData;
    private float[,] posData;
    private byte[,] rgbData;
    private string[] strData;
	/// <summary>
	/// Full path, last write time, size and page count, filled in after each successful read for
	/// the file information box.
	/// </summary>
	private string[] fileInfo=new String[4];
    /// <summary>
    /// Number of pages found by readData; zero before a file has been read or after a parse fails.
    /// </summary>
    private int nPage;
    /// <summary>
    /// Zero-based index of the page shown, printed or saved.
    /// </summary>
    private int iPage;
    /// <summary>
    /// Page width and height in file units, taken from each page header; draw divides the window
    /// size by them.
    /// </summary>
    private float[] wPage=new float[MAXPAGE];
    private float[] hPage=new float[MAXPAGE];
    /// <summary>
    /// pageHead[p] is the record index where page p starts and pageHead[p+1] where it ends, so
    /// pageHead[nPage] is the end of all records.
    /// </summary>
    private int[] pageHead=new int[MAXPAGE+1];
    /// <summary>
    /// When true, draw replays the records of every page on top of each other, scaled by the first
    /// page's size.
    /// </summary>
    private bool allpage;

    public frmEV()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Builds the menus and controls and wires their handlers; design() overwrites the menu labels
    /// on load.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmEV));
      this.mainMenu = new System.Windows.Forms.MainMenu();
      this.menuFile = new System.Windows.Forms.MenuItem();
      this.menuReload = new System.Windows.Forms.MenuItem();
      this.menuOpen = new System.Windows.Forms.MenuItem();
      this.menuSave = new System.Windows.Forms.MenuItem();
      this.menuClip = new System.Windows.Forms.MenuItem();
      this.menuPrint = new System.Windows.Forms.MenuItem();
      this.menuSep1 = new System.Windows.Forms.MenuItem();
      this.menuExit = new System.Windows.Forms.MenuItem();
      this.menuPage = new System.Windows.Forms.MenuItem();
      this.menuNext = new System.Windows.Forms.MenuItem();
      this.menuPrev = new System.Windows.Forms.MenuItem();
      this.menuSep2 = new System.Windows.Forms.MenuItem();
      this.menuFirst = new System.Windows.Forms.MenuItem();
      this.menuLast = new System.Windows.Forms.MenuItem();
      this.menuSep3 = new System.Windows.Forms.MenuItem();
      this.menuAll = new System.Windows.Forms.MenuItem();
      this.menuHelp = new System.Windows.Forms.MenuItem();
      this.menuManual = new System.Windows.Forms.MenuItem();
      this.menuInfo = new System.Windows.Forms.MenuItem();
      this.menuVersion = new System.Windows.Forms.MenuItem();
      this.menuPageNo = new System.Windows.Forms.MenuItem();
      this.picEV = new System.Windows.Forms.PictureBox();
      this.printDialog = new System.Windows.Forms.PrintDialog();
      this.printDocument = new System.Drawing.Printing.PrintDocument();
      this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
      this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
      this.Timer = new System.Windows.Forms.Timer(this.components);
      this.menuSep4 = new System.Windows.Forms.MenuItem();
      this.menuResume = new System.Windows.Forms.MenuItem();
      this.menuHalt = new System.Windows.Forms.MenuItem();
      this.menuFast = new System.Windows.Forms.MenuItem();
      this.menuSlow = new System.Windows.Forms.MenuItem();
      this.menuSep0 = new System.Windows.Forms.MenuItem();
      this.menuSaveAll = new System.Windows.Forms.MenuItem();
      this.menuJPEG = new System.Windows.Forms.MenuItem();
      this.menuGIF = new System.Windows.Forms.MenuItem();
      this.menuPNG = new System.Windows.Forms.MenuItem();
      this.menuTIFF = new System.Windows.Forms.MenuItem();
      this.menuBMP = new System.Windows.Forms.MenuItem();
      this.SuspendLayout();
      //
      // mainMenu
      // 
      this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																             this.menuFile,
																             this.menuPage,
																             this.menuHelp,
																             this.menuPageNo});
      //
      // menuFile
      // 
      this.menuFile.Index = 0;
      this.menuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																             this.menuReload,
																             this.menuOpen,
																             this.menuSep0,
																             this.menuSave,
																             this.menuSaveAll,
																             this.menuClip,
																             this.menuPrint,
																             this.menuSep1,
																             this.menuExit});
      this.menuFile.Text = "ファイル(&F)";
      //
      // menuReload
      // 
      this.menuReload.Index = 0;
      this.menuReload.Text = "再読込み(&R)";
      this.menuReload.Click += new System.EventHandler(this.menuReload_Click);
      //
      // menuOpen
      // 
      this.menuOpen.Index = 1;
      this.menuOpen.Text = "開く(&O)...";
      this.menuOpen.Click += new System.EventHandler(this.menuOpen_Click);
      //
      // menuSave
      // 
      this.menuSave.Index = 3;
      this.menuSave.Text = "画像保存(&S)...";
      this.menuSave.Click += new System.EventHandler(this.menuSave_Click);
      //
      // menuClip
      // 
      this.menuClip.Index = 5;
      this.menuClip.Text = "クリップボード(&C)";
      this.menuClip.Click += new System.EventHandler(this.menuClip_Click);
      //
      // menuPrint
      // 
      this.menuPrint.Index = 6;
      this.menuPrint.Text = "印刷(&P)...";
      this.menuPrint.Click += new System.EventHandler(this.menuPrint_Click);
      //
      // menuSep1
      // 
      this.menuSep1.Index = 7;
      this.menuSep1.Text = "-";
      //
      // menuExit
      // 
      this.menuExit.Index = 8;
      this.menuExit.Text = "終了(&X)";
      this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
      //
      // menuPage
      // 
      this.menuPage.Index = 1;
      this.menuPage.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																             this.menuNext,
																             this.menuPrev,
																             this.menuSep2,
																             this.menuFirst,
																             this.menuLast,
																             this.menuSep3,
																             this.menuAll,
																             this.menuSep4,
																             this.menuResume,
																             this.menuHalt,
																             this.menuFast,
																             this.menuSlow});
      this.menuPage.Text = "ページ(&P)";
      //
      // menuNext
      // 
      this.menuNext.Index = 0;
      this.menuNext.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
      this.menuNext.Text = "次のページ(N)";
      this.menuNext.Click += new System.EventHandler(this.menuNext_Click);
      //
      // menuPrev
      // 
      this.menuPrev.Index = 1;
      this.menuPrev.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
      this.menuPrev.Text = "前のページ(&P)";
      this.menuPrev.Click += new System.EventHandler(this.menuPrev_Click);
      //
      // menuSep2
      // 
      this.menuSep2.Index = 2;
      this.menuSep2.Text = "-";
      //
      // menuFirst
      // 
      this.menuFirst.Index = 3;
      this.menuFirst.Text = "最初のページ";
      this.menuFirst.Click += new System.EventHandler(this.menuFirst_Click);
      //
      // menuLast
      // 
      this.menuLast.Index = 4;
      this.menuLast.Text = "最後のページ";
      this.menuLast.Click += new System.EventHandler(this.menuLast_Click);
      //
      // menuSep3
      // 
      this.menuSep3.Index = 5;
      this.menuSep3.Text = "-";
      //
      // menuAll
      // 
      this.menuAll.Index = 6;
      this.menuAll.Text = "全ページ合成";
      this.menuAll.Click += new System.EventHandler(this.menuAll_Click);
      //
      // menuHelp
      // 
      this.menuHelp.Index = 2;
      this.menuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																             this.menuManual,
																             this.menuInfo,
																             this.menuVersion});
      this.menuHelp.Text = "ヘルプ(&H)";
      //
      // menuManual
      // 
      this.menuManual.Index = 0;
      this.menuManual.Text = "使い方(&M)";
      this.menuManual.Click += new System.EventHandler(this.menuManual_Click);
      //
      // menuInfo
      // 
      this.menuInfo.Index = 1;
      this.menuInfo.Text = "ファイル情報(&F)";
      this.menuInfo.Click += new System.EventHandler(this.menuInfo_Click);
      //
      // menuVersion
      // 
      this.menuVersion.Index = 2;
      this.menuVersion.Text = "バージョン(&V)";
      this.menuVersion.Click += new System.EventHandler(this.menuVersion_Click);
      //
      // menuPageNo
      // 
      this.menuPageNo.Index = 3;
      this.menuPageNo.Text = "1/1";
      //
      // picEV
      // 
      this.picEV.Location = new System.Drawing.Point(0, 0);
      this.picEV.Name = "picEV";
      this.picEV.TabIndex = 0;
      this.picEV.TabStop = false;
      this.picEV.Resize += new System.EventHandler(this.picEV_Resize);
      this.picEV.Paint += new System.Windows.Forms.PaintEventHandler(this.picEV_Paint);
      //
      // printDialog
      // 
      this.printDialog.AllowSomePages = true;
      this.printDialog.Document = this.printDocument;
      //
      // printDocument
      // 
      this.printDocument.DocumentName = "ev";
      this.printDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.printDocument_PrintPage);
      //
      // Timer
      // 
      this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
      //
      // menuSep4
      // 
      this.menuSep4.Index = 7;
      this.menuSep4.Text = "-";
      //
      // menuResume
      // 
      this.menuResume.Index = 8;
      this.menuResume.Shortcut = System.Windows.Forms.Shortcut.CtrlR;
      this.menuResume.Text = "動画再生(&R)";
      this.menuResume.Click += new System.EventHandler(this.menuResume_Click);
      //
      // menuHalt
      // 
      this.menuHalt.Index = 9;
      this.menuHalt.Shortcut = System.Windows.Forms.Shortcut.CtrlH;
      this.menuHalt.Text = "動画停止(&H)";
      this.menuHalt.Click += new System.EventHandler(this.menuHalt_Click);
      //
      // menuFast
      // 
      this.menuFast.Index = 10;
      this.menuFast.Shortcut = System.Windows.Forms.Shortcut.CtrlF;
      this.menuFast.Text = "動画加速(&F)";
      this.menuFast.Click += new System.EventHandler(this.menuFast_Click);
      //
      // menuSlow
      // 
      this.menuSlow.Index = 11;
      this.menuSlow.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
      this.menuSlow.Text = "動画減速(&S)";
      this.menuSlow.Click += new System.EventHandler(this.menuSlow_Click);
      //
      // menuSep0
      // 
      this.menuSep0.Index = 2;
      this.menuSep0.Text = "-";
      //
      // menuSaveAll
      // 
      this.menuSaveAll.Index = 4;
      this.menuSaveAll.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																                 this.menuJPEG,
																                 this.menuGIF,
																                 this.menuPNG,
																                 this.menuTIFF,
																                 this.menuBMP});
      this.menuSaveAll.Text = "全ページ保存(&A)";
      //
      // menuJPEG
      // 
      this.menuJPEG.Index = 0;
      this.menuJPEG.Text = "JPEG";
      this.menuJPEG.Click += new System.EventHandler(this.SaveFile);
      //
      // menuGIF
      // 
      this.menuGIF.Index = 1;
      this.menuGIF.Text = "GIF";
      this.menuGIF.Click += new System.EventHandler(this.SaveFile);
      //
      // menuPNG
      // 
      this.menuPNG.Index = 2;
      this.menuPNG.Text = "PNG";
      this.menuPNG.Click += new System.EventHandler(this.SaveFile);
      //
      // menuTIFF
      // 
      this.menuTIFF.Index = 3;
      this.menuTIFF.Text = "TIFF";
      this.menuTIFF.Click += new System.EventHandler(this.SaveFile);
      //
      // menuBMP
      // 
      this.menuBMP.Index = 4;
      this.menuBMP.Text = "BMP";
      this.menuBMP.Click += new System.EventHandler(this.SaveFile);
      //
      // frmEV
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
      this.BackColor = System.Drawing.Color.White;
      this.ClientSize = new System.Drawing.Size(600, 400);
      this.Controls.Add(this.picEV);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.Menu = this.mainMenu;
      this.Name = "frmEV";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "ev";
      this.Resize += new System.EventHandler(this.frmEV_Resize);
      this.Load += new System.EventHandler(this.frmEV_Load);
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.frmEV_Paint);
      this.ResumeLayout(false);

    }
    #endregion

    [STAThread]
    static void Main(string[] args)
    {
      // Arguments are read in order: -e and -wave are switches, anything else is taken as the file
      // name, and the last name given wins.
      for(int i=0;i<args.Length;i++){
        if(args[i]=="-e")Lang=true;
        else if(args[i]=="-wave")Wave=true;
        else Filename=args[i];
      }

      Application.Run(new frmEV());
    }

    private void frmEV_Load(object sender, System.EventArgs e)
    {
      // The timer is enabled before the first read so setPageMenu, called from readData and
      // showPageNo, already disables manual navigation during playback.
      if(Wave)Timer.Enabled=true;
      design();
      // readData has to run before showPageNo, which reads nPage.
      readData();
      iPage=0;
      showPageNo();
      setCaption();
      // The picture box always covers the whole client area, which is why the paint handler passes
      // the form's client rectangle to draw.
      picEV.Location=new Point(0,0);
      picEV.Size=ClientSize;
    }

    private void frmEV_Resize(object sender, System.EventArgs e)
    {
      picEV.Location=new Point(0,0);
      picEV.Size=ClientSize;
    }

    private void frmEV_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
    }

    private void picEV_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
    {
      // Repaints from the record arrays each time; no bitmap of the page is kept.
      draw(e.Graphics,this.ClientRectangle);
    }

    private void picEV_Resize(object sender, System.EventArgs e)
    {
      // Forces a repaint so the page is rescaled to the new size.
      picEV.Invalidate();
    }

    private void menuExit_Click(object sender, System.EventArgs e)
    {
      Close();
    }

    private void menuNext_Click(object sender, System.EventArgs e)
    {
      // No bounds check here: setPageMenu disables this item on the last page, which keeps iPage
      // in range.
      iPage++;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void menuPrev_Click(object sender, System.EventArgs e)
    {
      // On the first page setPageMenu keeps this item disabled.
      iPage--;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void menuFirst_Click(object sender, System.EventArgs e)
    {
      iPage=0;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void menuLast_Click(object sender, System.EventArgs e)
    {
      iPage=nPage-1;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void menuAll_Click(object sender, System.EventArgs e)
    {
      // The composite is scaled by page 0's width and height, so iPage is reset to 0.
      iPage=0;
      showPageNo();
      allpage=true;
      picEV.Invalidate();
    }

    private void menuReload_Click(object sender, System.EventArgs e)
    {
      // Rereads the same file name, so changes to the file show without reopening it.
      readData();
      iPage=0;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void showPageNo()
    {
      int n=iPage+1;
      // With no pages the counter reads 0/0 instead of 1/0.
      if(nPage==0)n=0;
      menuPageNo.Text=n.ToString()+"/"+nPage.ToString();
      // Every page change goes through here, so the enabled state of the navigation items follows
      // iPage.
      setPageMenu();
    }

    /// <summary>
    /// Replays records from pageHead[iPage] up to pageHead[iPage+1], or all records, into g scaled
    /// to rect. File coordinates have y pointing up from the bottom left corner, so each y becomes
    /// winH minus its scaled value.
    /// </summary>
    private void draw(Graphics g,Rectangle rect)
    {
      Pen pen=null;
      SolidBrush brush=null;
      Font font=null;
      Color color;
      Color[] colors;
      float[] pos=new float[8];
      int[] mean=new int[3];
      int fontSize=0;
      int start,end;
      Point[] inpos;
      GraphicsPath gpath=new GraphicsPath();
      try{
        // Moves the origin to the rectangle's corner, which places printed pages inside the
        // margins; on screen the rectangle starts at 0,0.
        g.TranslateTransform(rect.X,rect.Y);
        int winW=rect.Width;
        int winH=rect.Height;
        float pageW=wPage[iPage];
        float pageH=hPage[iPage];
        // One scale for both axes keeps the aspect ratio. A 600x400 window and a 300x100 page give
        // min(2, 4) = 2, so the page fills the width and takes the bottom 200 pixels, since y is
        // measured from the bottom.
        float scale=winW/pageW<winH/pageH?winW/pageW:winH/pageH;
        if(!allpage){
          start=pageHead[iPage];
          end=pageHead[iPage+1];
        }
        else{
          start=0;
          end=pageHead[nPage];
        }
        // Pen, brush and font start empty on each call, so a page has to set its own colour rather
        // than inherit one from the page before it.
        for(int i=start;i<end;i++){
          int ids=idsData[i];
          for(int j=0;j<8;j++)pos[j]=posData[i,j];
          // A -2 record sets the current colour for the records after it and frees the pen and
          // brush of the colour before it. Shapes drawn before any -2 record have no pen or brush
          // to use.
          if(ids==-2){
            color=Color.FromArgb(rgbData[i,0],rgbData[i,1],rgbData[i,2]);
            if(pen!=null)pen.Dispose();
            if(brush!=null)brush.Dispose();
            pen=new System.Drawing.Pen(color);
            brush=new System.Drawing.SolidBrush(color);
          }
          else if(ids==2){
            // Record 2 is a line from (x1,y1) to (x2,y2) in the current colour.
            g.DrawLine(pen,scale*pos[0],winH-scale*pos[1],scale*pos[2],winH-scale*pos[3]);
          }
          else if(ids==3 || ids==4){
            // Records 3 and 4 are filled triangles and quadrilaterals, the id doubling as the
            // corner count.
            inpos=new Point[ids];
            for(int j=0;j<ids;j++){
              inpos[j].X=(int)(scale*pos[j*2]);
              inpos[j].Y=(int)(winH-scale*pos[j*2+1]);
            }
            g.FillPolygon(brush,inpos);
          }
          else if(ids==13 || ids==14){
            // Records 13 and 14 are triangles and quadrilaterals with one colour per corner; the
            // corner count is the id minus 10.
            int n=ids-10;
            inpos=new Point[n];
            for(int j=0;j<n;j++){
              inpos[j].X=(int)(scale*pos[j*2]);
              inpos[j].Y=(int)(winH-scale*pos[j*2+1]);
            }
            gpath.Reset();
            gpath.AddLines(inpos);
            PathGradientBrush brushP=new PathGradientBrush(gpath);
            colors=new Color[n];
            for(int j=0;j<n;j++){
              colors[j]=Color.FromArgb(rgbData[i,j*3],rgbData[i,j*3+1],rgbData[i,j*3+2]);
            }
            brushP.SurroundColors=colors;
            // The centre colour is the integer mean of the corner colours, e.g. pure red, green
            // and blue corners give (85,85,85).
            mean[0]=mean[1]=mean[2]=0;
            for(int j=0;j<n;j++){
              mean[0]+=rgbData[i,j*3];
              mean[1]+=rgbData[i,j*3+1];
              mean[2]+=rgbData[i,j*3+2];
            }
            mean[0]/=n;
            mean[1]/=n;
            mean[2]/=n;
            brushP.CenterColor=Color.FromArgb(mean[0],mean[1],mean[2]);
            g.FillPath(brushP,gpath);
            brushP.Dispose();
          }
          else if(ids==-3){
            // pos[2] is the text height in file units. With scale 2 and height 10 the font is 18
            // points; a new font is built only when the size changes.
            int fontSize1=(int)(0.9*scale*pos[2]);
            if(fontSize1!=fontSize){
              if(font!=null)font.Dispose();
              font=new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace,fontSize1);
            }
            fontSize=fontSize1;
            // pos[1] marks the bottom of the text; the top is placed 1.2 font sizes above it.
            g.DrawString(strData[i],font,brush,scale*pos[0],winH-scale*pos[1]-1.2f*fontSize);
          }
          else if(ids==21){
            // Records 21 and 22 give the upper-left corner (x1,y1) and the lower-right corner
            // (x2,y2) of the bounding box, with y1 above y2; corners (0,10) and (20,0) at scale 2
            // give a 40 by 20 box whose top is at winH-20.
            g.DrawEllipse(pen,scale*pos[0],winH-scale*pos[1],scale*(pos[2]-pos[0]),scale*(pos[1]-pos[3]));
          }
          else if(ids==22){
            g.FillEllipse(brush,scale*pos[0],winH-scale*pos[1],scale*(pos[2]-pos[0]),scale*(pos[1]-pos[3]));
          }
        }
      }
      catch(Exception er){
        // An error ends the replay for this call; shapes already drawn stay.
        MessageBox.Show(er.Message);
      }
      finally{
        if(pen!=null)pen.Dispose();
        if(brush!=null)brush.Dispose();
        if(font!=null)font.Dispose();
        gpath.Dispose();
      }
    }

    /// <summary>
    /// Reads Filename in two passes: the first counts lines to size the record arrays, the second
    /// parses each line into them and splits the records into pages.
    /// </summary>
    private void readData()
    {
      StreamReader sr=null;
      // A missing file leaves the previous data and page count in place.
      if(!File.Exists(Filename))return;
      Cursor.Current=System.Windows.Forms.Cursors.WaitCursor;
      try{
        // Encoding.Default is the system's ANSI code page, which also applies to the text records.
        sr=new StreamReader(Filename,System.Text.Encoding.Default);
        int n=0;
        while(sr.ReadLine()!=null)n++;
        // An empty file also keeps the old data, since the arrays are only replaced after this
        // check.
        if(n<=0)return;
        // The count includes the lines read as text for -3 records, so the arrays can be a little
        // larger than the number of records.
        idsData=new int[n];
        posData=new float[n,8];
        rgbData=new byte[n,12];
        strData=new string[n];
      }
      catch(Exception er){
        MessageBox.Show(er.Message);
        return;
      }
      finally{
        if(sr!=null)sr.Close();
      }
      try{
        string line="";
        string[] sp;
        // This local hides the field of the same name; the field is only set after the whole file
        // has been parsed, or to 0 when parsing fails.
        int nPage=0;
        // True once the current page has a record with arguments other than a header or colour. A
        // header only starts a new page slot when the page before has such a record, so
        // consecutive headers overwrite one slot.
        bool hasRecords=false;
        char[] c={' '};
        sr=new StreamReader(Filename,System.Text.Encoding.Default);
        int k=0;
        int ids=0;
        while((line=sr.ReadLine())!=null){
          // Tokens are split on single spaces; the empty strings left by repeated spaces are
          // skipped below.
          sp=line.Split(c);
          int kk=0;
          foreach(string a in sp){
            if(a=="")continue;
            // The first token is the record id; kk counts the tokens of the line, so kk-1 is the
            // argument index.
            if(kk==0){
              idsData[k]=ids=int.Parse(a);
              // Example: header at k=0, colour at k=1, line at k=2, header at k=3: the second
              // header raises nPage to 1 and sets pageHead[1]=3.
              if(ids==-1){
                if(hasRecords)nPage++;
                hasRecords=false;
                pageHead[nPage]=k;
              }
              kk++;
            }
            else{
              if(ids==-1){
                // A header's two arguments are the page width and height.
                if(kk==1)wPage[nPage]=float.Parse(a);
                else if(kk==2)hPage[nPage]=float.Parse(a);
              }
              else if(ids==-2)rgbData[k,kk-1]=byte.Parse(a);
              else if(ids==2 || ids==3 || ids==4)posData[k,kk-1]=float.Parse(a);
              else if(ids==13 || ids==14){
                // A 13 record has six coordinates (tokens 1 to 6) followed by nine colour bytes; a
                // 14 record has eight coordinates followed by twelve.
                int nn=ids==13?7:9;
                if(kk<nn)posData[k,kk-1]=float.Parse(a);
                else rgbData[k,kk-nn]=byte.Parse(a);
              }
              else if(ids==-3){
                posData[k,kk-1]=float.Parse(a);
                // A text record takes its string from the whole next line, which is consumed here
                // and so is never parsed as a record.
                if(kk==3)strData[k]=sr.ReadLine();
              }
              else if(ids==21 || ids==22)posData[k,kk-1]=float.Parse(a);
              kk++;
              if(ids!=-1 && ids!=-2)hasRecords=true;
            }
          }
          // k advances once per record line, so record indices stay aligned with pageHead.
          k++;
        }
        // Counts the last page; it is dropped again when it has no drawable records, e.g. after a
        // trailing header.
        nPage++;
        if(!hasRecords && nPage>0)nPage--;
        this.nPage=nPage;
        // The end of the last page is the total number of records.
        pageHead[nPage]=k;
      }
      catch(Exception er){
        // The arrays already hold the new file, so the old pages are dropped and none are shown.
        this.nPage=0;
        // Makes page 0 empty so a later draw replays nothing.
        pageHead[0]=pageHead[1]=0;
        MessageBox.Show(er.Message);
        return;
      }
      finally{
        sr.Close();
      }

	  FileInfo info=new FileInfo(Filename);
      fileInfo[0]=Path.GetFullPath(Filename);
	  fileInfo[1]=File.GetLastWriteTime(Filename).ToString();
	  // Groups digits, e.g. 1234567 becomes 1,234,567.
	  fileInfo[2]=info.Length.ToString("###,###,###");
	  fileInfo[3]=this.nPage.ToString();

      // nPage may have changed, so the navigation items are updated even before the caller resets
      // iPage.
      setPageMenu();

      Cursor.Current=System.Windows.Forms.Cursors.Default;
    }

    /// <summary>
    /// A single-page file disables every navigation and playback item. While the timer runs only
    /// Halt, Fast and Slow are enabled, so manual page changes cannot mix with the animation.
    /// </summary>
    private void setPageMenu()
    {
      menuNext.Enabled=nPage>1 && iPage<nPage-1 && !Timer.Enabled;
      menuPrev.Enabled=nPage>1 && iPage>0 && !Timer.Enabled;
      menuFirst.Enabled=menuLast.Enabled=menuAll.Enabled=nPage>1 && !Timer.Enabled;
      menuResume.Enabled=nPage>1 && !Timer.Enabled;
      menuHalt.Enabled=menuFast.Enabled=menuSlow.Enabled=nPage>1 && Timer.Enabled;
    }

    /// <summary>
    /// Sets every menu label for the language chosen by -e; the page counter item is left alone
    /// because showPageNo owns its text.
    /// </summary>
    private void design()
    {
      if(!Lang){
        menuFile.Text="ファイル(&F)";
        menuReload.Text="再読込み(&R)";
        menuOpen.Text="開く(&O)...";
        menuSave.Text="画像保存(&S)...";
        menuSaveAll.Text="全ページ保存(&A)";
        menuClip.Text="クリップボード(&C)";
        menuPrint.Text="印刷(&P)...";
        menuExit.Text="終了(&X)";
        menuPage.Text="ページ(&P)";
        menuNext.Text="次のページ(&N)";
        menuPrev.Text="前のページ(&P)";
        menuFirst.Text="最初のページ";
        menuLast.Text="最後のページ";
        menuAll.Text="全ページ合成";
        menuResume.Text="動画再生(&R)";
        menuHalt.Text="動画停止(&H)";
        menuFast.Text="動画加速(&F)";
        menuSlow.Text="動画減速(&S)";
        menuHelp.Text="ヘルプ(&H)";
        menuManual.Text="使い方(&M)";
        menuInfo.Text="ファイル情報(&F)";
        menuVersion.Text="バージョン(&V)";
      }
      else{
        menuFile.Text="&File";
        menuReload.Text="&Reload";
        menuOpen.Text="&Open...";
        menuSave.Text="&Save...";
        menuSaveAll.Text="Save &All";
        menuClip.Text="&Clipboard";
        menuPrint.Text="&Print...";
        menuExit.Text="E&xit";
        menuPage.Text="&Page";
        menuNext.Text="&Next";
        menuPrev.Text="&Prev";
        menuFirst.Text="First";
        menuLast.Text="Last";
        menuAll.Text="All";
        menuResume.Text="&Resume";
        menuHalt.Text="&Halt";
        menuFast.Text="&Fast";
        menuSlow.Text="&Slow";
        menuHelp.Text="&Help";
        menuManual.Text="&Manual";
        menuInfo.Text="&File information";
        menuVersion.Text="&Version";
      }
      // The manual's text exists only in Japanese, so the item is hidden in English mode.
      menuManual.Visible=!Lang;
    }

    private void menuVersion_Click(object sender, System.EventArgs e)
    {
      // ProductVersion comes from the assembly attributes; only its major and minor parts are
      // shown.
      Version version=new Version(Application.ProductVersion);
      string copy=!Lang?"Sample Works":"";
      string message=Application.ProductName+
        "\nVersion "+version.Major+"."+version.Minor+
        "\nCopyright (c) 2005-2006\n"+copy+
        "\nAll rights reserved.";
      MessageBox.Show(message,Application.ProductName,
        MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Shows the values readData stored; before any successful read the entries are null and print
    /// as empty text.
    /// </summary>
    private void menuInfo_Click(object sender, System.EventArgs e)
    {
	  string message;
	  string fname=!Lang?"ファイル名":"FileName";
	  string fdate=!Lang?"作成日時":"Date";
	  string fsize=!Lang?"ファイルサイズ(バイト)":"FileSize(bytes)";
	  string fpages=!Lang?"ページ数":"Pages";
      message=fname+": "+fileInfo[0]+
		"\n"+fdate+": "+fileInfo[1]+
		"\n"+fsize+": "+fileInfo[2]+
		"\n"+fpages+": "+fileInfo[3];
      MessageBox.Show(message,Application.ProductName,
        MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
    }

    private void menuManual_Click(object sender, System.EventArgs e)
    {
      string message="ファイル\n"+
        "・再読込み：図形データを更新します。\n"+
        "   ウィンドウを閉じずに画像を更新するときに使用します。\n"+
        "・開く：別の図形データを開きます。\n"+
        "・画像保存：現在のページを画像ファイルに保存します。\n"+
        "・全ページ保存：全ページを画像ファイルに保存します。\n"+
        "・クリップボード：ウィンドウ内をクリップボードにコピーします。\n"+
        "・印刷：印刷します。\n"+
        "・終了：終了します。\n"+
        "ページ\n"+
        "・次のページ：次のページ\n"+
        "・前のページ：前のページ\n"+
        "・最初のページ：最初のページ\n"+
        "・最後のページ：最後のページ\n"+
        "・全ページ合成：全ページを合成表示します。\n"+
		"・動画再生：全ページを連続表示します。\n"+
		"・動画停止：動画を停止します。\n"+
		"・動画加速：動画を加速します。\n"+
		"・動画減速：動画を減速します。";
      MessageBox.Show(message,Application.ProductName,
        MessageBoxButtons.OK,MessageBoxIcon.Asterisk);
    }

    /// <summary>
    /// Puts the product name, the file's parent folder and its name in the title, e.g.
    /// C:\data\run\out.ev2 gives run\out.ev2 after the product name. With only one separator, as in
    /// C:\out.ev2, the second search returns -1 and the whole path is shown.
    /// </summary>
    private void setCaption()
    {
      string full=Path.GetFullPath(Filename);
      int n=full.LastIndexOf(Path.DirectorySeparatorChar);
      if(n<0){
        this.Text=Application.ProductName;
        return;
      }
      string str=full.Substring(0,n);
      n=str.LastIndexOf(Path.DirectorySeparatorChar);
      this.Text=Application.ProductName+" "+full.Substring(n+1);
    }

    private void menuOpen_Click(object sender, System.EventArgs e)
    {
      openFileDialog.Filter=
        !Lang?"ev2ファイル (*.ev2)|*.ev2|すべてのファイル (*.*)|*.*":"ev2 file (*.ev2)|*.ev2|all files (*.*)|*.*";
      if(openFileDialog.ShowDialog()==DialogResult.OK){
        // The new name is kept even when the read fails, so Reload retries the same file.
        Filename=openFileDialog.FileName;
        readData();
        iPage=0;
        showPageNo();
        setCaption();
        allpage=false;
        picEV.Invalidate();
      }
    }

    private void menuClip_Click(object sender, System.EventArgs e)
    {
      Bitmap bmp;
      Graphics graph;
      DataObject dataObj;
      // Renders the current view at window size into a bitmap with the form's background colour,
      // rather than copying the screen.
      bmp=new Bitmap(ClientSize.Width,ClientSize.Height);
      graph=System.Drawing.Graphics.FromImage(bmp);
      graph.Clear(this.BackColor);
      draw(graph,this.ClientRectangle);
      graph.Dispose();
      dataObj=new DataObject();
      dataObj.SetData(bmp);
      // true keeps the image on the clipboard after the program exits.
      Clipboard.SetDataObject(dataObj,true);
    }

    /// <summary>
    /// Prints the pages chosen in the dialog, one print job per page. The current page is swapped
    /// in for each job and restored afterwards. The range defaults to the page on screen; "All" in
    /// the dialog prints every page.
    /// </summary>
    private void menuPrint_Click(object sender, System.EventArgs e)
    {
      // A composite view is not printed; each job prints one ordinary page.
      allpage=false;
      printDocument.PrinterSettings.PrintRange=PrintRange.SomePages;
      printDocument.PrinterSettings.FromPage=iPage+1;
      printDocument.PrinterSettings.ToPage=iPage+1;
      if(printDialog.ShowDialog()==DialogResult.OK){
        try{
          // Landscape with 53 hundredths of an inch on every side; draw fits the page into
          // MarginBounds.
          printDocument.DefaultPageSettings.Landscape=true;
          printDocument.DefaultPageSettings.
            Margins.Bottom=
            printDocument.DefaultPageSettings.Margins.Top=
            printDocument.DefaultPageSettings.Margins.Left=
            printDocument.DefaultPageSettings.Margins.Right=
            53;
          if(printDocument.PrinterSettings.CanDuplex)
            printDocument.PrinterSettings.Duplex=System.Drawing.Printing.Duplex.Default;
          // Dialog pages are 1-based while iPage is 0-based.
          int from=printDocument.PrinterSettings.FromPage-1;
          int to=printDocument.PrinterSettings.ToPage-1;
          if(printDocument.PrinterSettings.PrintRange==PrintRange.AllPages){
            from=0;
            to=nPage-1;
          }
          // Clamps typed ranges to the file, e.g. 3 to 9 on a 5-page file prints pages 3 to 5.
          if(from < 0) from=0;
          if(to >= nPage) to=nPage-1;
          int k=iPage;
          for(int i=from;i<=to;i++){
            iPage=i;
            // Print raises PrintPage, which draws whichever page iPage selects at that moment.
            printDocument.Print();
          }
          iPage=k;
        }
        catch(Exception er){
          MessageBox.Show(er.Message,Application.ProductName,
            MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
        }
      }
    }

    private void printDocument_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
    {
      draw(e.Graphics,e.MarginBounds);
    }

    private void menuSave_Click(object sender, System.EventArgs e)
    {
      saveFileDialog.Filter=
            "JPEG (*.jpg)|*.jpg|GIF (*.gif)|*.gif|PNG (*.png)|*.png|TIFF (*.tif)|*.tif|BMP (*.bmp)|*.bmp";
      // Suggested file name; the extension chosen or typed decides the format below.
      saveFileDialog.FileName="ev";
      if(saveFileDialog.ShowDialog()==DialogResult.OK){
        try{
          ImageFormat format;
          string name=saveFileDialog.FileName;
          // Any extension other than these five returns without saving and without a message.
          switch(Path.GetExtension(name).ToLower()){
            case ".jpg": format=ImageFormat.Jpeg;break;
            case ".gif": format=ImageFormat.Gif;break;
            case ".png": format=ImageFormat.Png;break;
            case ".tif": format=ImageFormat.Tiff;break;
            case ".bmp": format=ImageFormat.Bmp;break;
            default: return;
          }
          // Same rendering as the clipboard copy: the current view at window size.
          Bitmap bmp=new Bitmap(ClientSize.Width,ClientSize.Height);
          Graphics graph=System.Drawing.Graphics.FromImage(bmp);
          graph.Clear(this.BackColor);
          this.draw(graph,ClientRectangle);
          bmp.Save(name,format);
          graph.Dispose();
          bmp.Dispose();
        }
        catch(Exception er){
          MessageBox.Show(er.Message);
        }
      }
    }

    /// <summary>
    /// Shared handler for the "save all pages" format items; the menu item that was clicked picks
    /// the format. Files go into an image folder under the current directory, named 001, 002 and so
    /// on. The page on screen is swapped in for each file and restored afterwards.
    /// </summary>
    private void SaveFile(object sender, System.EventArgs e)
    {
      string ext,message,dir,name;
      ImageFormat format;
      if(sender==this.menuJPEG){
        ext=".JPG";
        format=ImageFormat.Jpeg;
      }
      else if(sender==this.menuGIF){
        ext=".GIF";
        format=ImageFormat.Gif;
      }
      else if(sender==this.menuPNG){
        ext=".PNG";
        format=ImageFormat.Png;
      }
      else if(sender==this.menuTIFF){
        ext=".TIF";
        format=ImageFormat.Tiff;
      }
      else if(sender==this.menuBMP){
        ext=".BMP";
        format=ImageFormat.Bmp;
      }
      else return;
      if(!Lang)message="全ページの画像をimageフォルダにファイル名001"+ext+"...で保存します。";
      else message="Save images to file 001"+ext+"... in 'image' folder.";
      if(MessageBox.Show(message,Application.ProductName,
        MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK){
        int k=iPage;
        try{
          // The folder is made under the current directory, not beside the drawing file.
          dir=Path.Combine(Directory.GetCurrentDirectory(),"image");
          if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
          // Clears the composite view so each file holds one page.
          allpage=false;
          for(int i=0;i<nPage;i++){
            // Names are the page number padded to three digits, e.g. page 7 becomes 007.PNG.
            name=Path.Combine(dir,(i+1).ToString("000")+ext);
            Bitmap bmp=new Bitmap(ClientSize.Width,ClientSize.Height);
            Graphics graph=System.Drawing.Graphics.FromImage(bmp);
            graph.Clear(this.BackColor);
            iPage=i;
            this.draw(graph,ClientRectangle);
            bmp.Save(name,format);
            graph.Dispose();
            bmp.Dispose();
          }
        }
        catch(Exception er){
          MessageBox.Show(er.Message);
        }
        // Restored outside the try so the shown page is back even when a save fails.
        iPage=k;
      }
    }

    private void Timer_Tick(object sender, System.EventArgs e)
    {
      // Wraps to the first page after the last, so playback loops until halted.
      iPage++;
      if(iPage>=nPage)iPage=0;
      showPageNo();
      allpage=false;
      picEV.Invalidate();
    }

    private void menuResume_Click(object sender, System.EventArgs e)
    {
      Timer.Enabled=true;
      setPageMenu();
    }

    private void menuHalt_Click(object sender, System.EventArgs e)
    {
      Timer.Enabled=false;
      setPageMenu();
    }

    private void menuFast_Click(object sender, System.EventArgs e)
    {
      // Each step shortens the interval by 30 percent, e.g. 100, 70, 49 ms; Math.Max keeps it at
      // least 1 because a timer interval must be positive.
      Timer.Interval=Math.Max(1,(int)(Timer.Interval*0.7));
    }

    private void menuSlow_Click(object sender, System.EventArgs e)
    {
      // Undoes one fast step. 70 ms becomes 100 ms; rounding up makes the interval always grow,
      // even from 1 ms, though it can make the value drift a little.
      Timer.Interval=(int)Math.Ceiling(Timer.Interval/0.7);
    }

  }
}
