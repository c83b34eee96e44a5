/*
 * Tests the ELview viewer form end to end by writing small drawing files, loading them through the
 * form's own Load handler or Main, and then clicking menu items by reflection. Each test gets a
 * fresh temporary folder that is also the current directory, so saved images land where the
 * asserts look for them. Pages are checked by rendering the picture box to a bitmap and sampling
 * colours at known pixel spots. Modal dialogs are answered from a timer that fires inside their
 * message loop, so clicks that open a dialog return once the timer has closed it.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELview.Tests
{
  /// <summary>
  /// Drives frmEV as the program does: the options are set as Main sets them, the form is shown so
  /// that its Load handler reads the file, and the menu items are clicked.
  /// </summary>
  public class frmEVTests : IDisposable
  {
    /// <summary>
    /// Reaches private, public, instance and static members alike, since the form's menus, timer
    /// and options are not public.
    /// </summary>
    private const BindingFlags ALL=BindingFlags.Instance|BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.Public;
    // One folder, emptied for each test: the file dialogs reopen in the folder they last showed.
    private readonly string dir=Path.Combine(Path.GetTempPath(),"ELviewTests");
    private readonly string file;
    private frmEV form;

    public frmEVTests()
    {
      // Removes whatever the last test left behind, such as saved images or a deleted test file,
      // so counts and file checks start from nothing.
      if(Directory.Exists(dir))Directory.Delete(dir,true);
      Directory.CreateDirectory(dir);
      // Saved images go into an "image" folder under the current directory, which the save test
      // expects to find under dir.
      Directory.SetCurrentDirectory(dir);
      file=Path.Combine(dir,"test.ev2");
    }

    public void Dispose()
    {
      // Closing first and then pumping events lets the close finish before the next test builds a
      // new form.
      if(form!=null && !form.IsDisposed)form.Close();
      Application.DoEvents();
    }

    private static object Field(object o,string name)
    {
      // Walks up the base types because a private field declared on a base class is not returned
      // when asking the derived type.
      for(Type t=o.GetType();t!=null;t=t.BaseType){
        FieldInfo f=t.GetField(name,ALL);
        if(f!=null)return f.GetValue(o);
      }
      throw new MissingFieldException(name);
    }

    // Writes the file and sets the options as Main does when it is given only the file name.
    private void Prepare(string text)
    {
      if(text!=null)File.WriteAllText(file,text);
      // The options are static, so they carry over between tests; resetting all three here keeps
      // one test's settings out of the next.
      typeof(frmEV).GetField("Filename",ALL).SetValue(null,file);
      typeof(frmEV).GetField("Lang",ALL).SetValue(null,false);
      typeof(frmEV).GetField("Wave",ALL).SetValue(null,false);
    }

    private void Start(string text)
    {
      Prepare(text);
      form=new frmEV();
      // Show runs the Load handler, which reads the file named in Filename, so Prepare must run
      // first.
      form.Show();
      // Every pixel coordinate in the tests assumes a 400x400 client area; DoEvents then lets the
      // resize and repaint happen before anything is sampled.
      form.ClientSize=new Size(400,400);
      Application.DoEvents();
    }

    private MenuItem Menu(string name){ return (MenuItem)Field(form,name); }
    private void Click(string name){ Menu(name).PerformClick(); }
    private string PageNo { get { return Menu("menuPageNo").Text; } }

    private Bitmap Picture()
    {
      PictureBox pic=(PictureBox)Field(form,"picEV");
      Bitmap bmp=new Bitmap(pic.Width,pic.Height);
      pic.DrawToBitmap(bmp,new Rectangle(0,0,pic.Width,pic.Height));
      return bmp;
    }

    // True where a pixel within 2 of (x,y) is within 8 of the colour in each channel.
    private static bool Has(Bitmap bmp,int x,int y,int r,int g,int b)
    {
      // Checks a 5x5 block around (x,y) rather than one pixel, so edges shifted by antialiasing or
      // rounding still match.
      for(int i=x-2;i<=x+2;i++)
        for(int j=y-2;j<=y+2;j++){
          Color c=bmp.GetPixel(i,j);
          if(Math.Abs(c.R-r)<=8 && Math.Abs(c.G-g)<=8 && Math.Abs(c.B-b)<=8)return true;
        }
      return false;
    }

    // A 10x10 page filling column k (of three) with one colour; at 400x400 it is 120 pixels wide.
    private static string Page(int k,string rgb)
    {
      // Example: Page(1,GREEN) gives the quad "4 3 0 6 0 6 10 3 10", x from 3 to 6 of 10, which at
      // scale 40 covers pixels 120 to 240, so Columns samples it at x=180.
      return "-1 10 10\n-2 "+rgb+"\n4 "+3*k+" 0 "+(3*k+3)+" 0 "+(3*k+3)+" 10 "+3*k+" 10\n";
    }

    private const string RED="255 0 0",GREEN="0 255 0",BLUE="0 0 255";
    /// <summary>
    /// Wraps the three coloured pages in empty "-1 10 10" headers; the tests expect a count of 3,
    /// so pages without records are not counted.
    /// </summary>
    private static readonly string Three="-1 10 10\n"+Page(0,RED)+Page(1,GREEN)+Page(2,BLUE)+"-1 10 10\n";

    // Which columns of the picture hold their page's colour.
    private string Columns()
    {
      Bitmap bmp=Picture();
      return (Has(bmp,60,200,255,0,0)?"R":"-")+(Has(bmp,180,200,0,255,0)?"G":"-")+(Has(bmp,300,200,0,0,255)?"B":"-");
    }

    // Answers the modal dialog that the next click opens, from a timer that ticks in its loop.
    private static void Answer(Action<Form> answer)
    {
      Timer t=new Timer();
      t.Interval=200;
      // Stops itself before answering so it fires once, and takes the last opened form as the
      // dialog the click opened.
      t.Tick+=delegate{ t.Stop(); answer(Application.OpenForms[Application.OpenForms.Count-1]); };
      t.Start();
    }

    private string ClickAnswered(string name,DialogResult result)
    {
      string text=null;
      // Reads the box's text before setting DialogResult, because setting it closes the box.
      Answer(delegate(Form box){ text=(string)Field(box,"msgbox_text"); box.DialogResult=result; });
      Click(name);
      return text;
    }

    [Fact]
    public void MainTakesFileEnglishAndWave()
    {
      Prepare(Three);
      Exception failed=null;
      EventHandler idle=null;
      // Main does not return until its form closes, so the checks run from the first Idle event
      // and then close the form; the handler removes itself so it runs only once.
      idle=delegate{
        Application.Idle-=idle;
        try{
          foreach(Form f in Application.OpenForms)if(f is frmEV)form=(frmEV)f;
          Assert.Equal("&File",Menu("menuFile").Text);
          Assert.Equal("&Next",Menu("menuNext").Text);
          Assert.False(Menu("menuManual").Visible);
          Assert.True(((Timer)Field(form,"Timer")).Enabled);
          Assert.False(Menu("menuNext").Enabled);
          Assert.True(Menu("menuHalt").Enabled);
          Assert.Equal("1/3",PageNo);
          Assert.Equal("ELview "+Path.GetFileName(dir)+Path.DirectorySeparatorChar+"test.ev2",form.Text);
        }
        catch(Exception er){ failed=er; }
        form.Close();
      };
      Application.Idle+=idle;
      // The arguments ask for English menus, animation and the file; Prepare only wrote the file
      // and set defaults that Main replaces.
      typeof(frmEV).GetMethod("Main",ALL).Invoke(null,new object[]{new string[]{"-e","-wave",file}});
      if(failed!=null)throw failed;
    }

    [Fact]
    public void DrawsEachRecordKindScaledToTheWindow()
    {
      // The page is 100x100, so at 400x400 the scale is 4 and y points up: the red line at y=95
      // from x=0 to 30 lands at pixel row 400-95*4=20, crossing x=60.
      Start("-1 100 100\n"+
        "-2 255 0 0\n2 0 95 30 95\n"+
        "-2 0 255 0\n3 40 70 70 70 55 95\n"+
        "-2 0 0 255\n4 75 70 95 70 95 90 75 90\n"+
        "-2 255 0 255\n21 5 65 45 45\n22 55 65 95 45\n"+
        "13 5 5 45 5 25 35 255 0 0 0 255 0 0 0 255\n"+
        "14 55 5 95 5 95 35 55 35 200 0 0 0 200 0 0 0 200 200 200 200\n"+
        "-2 0 255 255\n-3 5 40 4\nText\n");
      Bitmap bmp=Picture();
      Assert.True(Has(bmp,60,20,255,0,0));      // line
      Assert.True(Has(bmp,220,100,0,255,0));    // triangle
      Assert.True(Has(bmp,340,80,0,0,255));     // quad
      Assert.True(Has(bmp,20,180,255,0,255));   // ellipse outline, left edge
      Assert.True(Has(bmp,100,180,255,255,255));// ... and white inside
      Assert.True(Has(bmp,300,180,255,0,255));  // filled ellipse
      // The triangle's corners are red, green and blue; its centroid (25,15) maps to pixel
      // (100,340), where the blend averages to 85 in each channel.
      Assert.True(Has(bmp,100,340,85,85,85));   // gradient triangle, mean colour at its centre
      // The quad's four corner colours average to 100 per channel at its centre (75,20), pixel
      // (300,320).
      Assert.True(Has(bmp,300,320,100,100,100));// gradient quad
      bool text=false;
      // Text starts at (5,40), pixel (20,240); the glyphs' exact place depends on the font, so a
      // region is searched.
      for(int x=22;x<150;x+=4)
        for(int y=217;y<245;y+=4)text|=Has(bmp,x,y,0,255,255);
      Assert.True(text);

      // Wider than the page: the height sets the scale, so nothing is stretched sideways.
      form.ClientSize=new Size(800,400);
      Application.DoEvents();
      bmp=Picture();
      Assert.Equal(new Size(800,400),bmp.Size);
      Assert.True(Has(bmp,340,80,0,0,255));
      // Pixel x=680 maps to x=170 in the page, beyond its width of 100, so only white background
      // is drawn there.
      Assert.True(Has(bmp,680,80,255,255,255));
    }

    [Fact]
    public void PagesThroughAndCountsOnlyPagesWithRecords()
    {
      Start(Three);
      Assert.Equal("1/3",PageNo);
      Assert.Equal("R--",Columns());
      Assert.True(Menu("menuNext").Enabled);
      Assert.False(Menu("menuPrev").Enabled);
      Assert.False(Menu("menuHalt").Enabled);
      Click("menuNext");
      Assert.Equal("2/3",PageNo);
      Assert.Equal("-G-",Columns());
      Assert.True(Menu("menuPrev").Enabled);
      Click("menuLast");
      Assert.Equal("3/3",PageNo);
      Assert.Equal("--B",Columns());
      Assert.False(Menu("menuNext").Enabled);
      Click("menuPrev");
      Assert.Equal("-G-",Columns());
      Click("menuFirst");
      Assert.Equal("1/3",PageNo);
      Assert.Equal("R--",Columns());
      // All draws every page together, so each column shows its colour at once.
      Click("menuAll");
      Assert.Equal("RGB",Columns());
    }

    [Fact]
    public void SinglePageAndMissingFileDisablePageMenus()
    {
      Start(Page(0,RED));
      Assert.Equal("1/1",PageNo);
      // With one page there is nothing to step or animate to, so these menu items stay disabled.
      Assert.False(Menu("menuNext").Enabled || Menu("menuAll").Enabled || Menu("menuResume").Enabled);
      form.Close();
      File.Delete(file);
      Start(null);
      // With no file there are no pages, and the label shows 0/0.
      Assert.Equal("0/0",PageNo);
      Assert.False(Menu("menuNext").Enabled || Menu("menuAll").Enabled || Menu("menuResume").Enabled);
    }

    [Fact]
    public void AnimatesWrappingToTheFirstPageAndChangesSpeed()
    {
      Start(Three);
      Timer timer=(Timer)Field(form,"Timer");
      Click("menuResume");
      Assert.True(timer.Enabled);
      Assert.False(Menu("menuNext").Enabled || Menu("menuResume").Enabled);
      Assert.True(Menu("menuHalt").Enabled && Menu("menuFast").Enabled);
      string seen="";
      // Records each new page label until the animation wraps from 3/3 to 1/3, giving up after
      // five seconds so a stalled timer fails the assert rather than hanging.
      for(DateTime end=DateTime.Now.AddSeconds(5);DateTime.Now<end && !seen.EndsWith("3/31/3");){
        Application.DoEvents();
        if(!seen.EndsWith(PageNo))seen+=PageNo;
      }
      Assert.EndsWith("2/33/31/3",seen);
      Assert.Equal("R--",Columns());
      Click("menuFast");
      // The timer starts at 100 ms; Fast takes it to 70 and Slow brings it back to 100.
      Assert.Equal(70,timer.Interval);
      Click("menuSlow");
      Assert.Equal(100,timer.Interval);
      for(int i=0;i<10;i++)Click("menuFast");
      // Ten Fast clicks bottom out at 1 ms, and Slow from there gives 2.
      Assert.Equal(1,timer.Interval);
      Click("menuSlow");
      Assert.Equal(2,timer.Interval);
      Click("menuHalt");
      Assert.False(timer.Enabled);
      Assert.True(Menu("menuResume").Enabled && Menu("menuFirst").Enabled);
      Assert.False(Menu("menuHalt").Enabled);
    }

    [Fact]
    public void ReloadReadsTheChangedFileAndKeepsItWhenItIsGone()
    {
      Start(Page(0,RED));
      File.WriteAllText(file,Page(1,GREEN)+Page(2,BLUE));
      Click("menuReload");
      Assert.Equal("1/2",PageNo);
      Assert.Equal("-G-",Columns());
      File.Delete(file);
      Click("menuReload");
      // A reload that finds no file keeps the pages already read.
      Assert.Equal("1/2",PageNo);
      Assert.Equal("-G-",Columns());
      // A malformed number: the error is shown and no page is left to draw. The picture is hidden
      // until the page count is checked, as a stale count makes every paint show an error.
      File.WriteAllText(file,"-1 10 10\n-2 x 0 0\n");
      PictureBox pic=(PictureBox)Field(form,"picEV");
      pic.Visible=false;
      ClickAnswered("menuReload",DialogResult.OK);
      Assert.Equal("0/0",PageNo);
      pic.Visible=true;
      Assert.Equal("---",Columns());
    }

    [Fact]
    public void SavesAllPagesIntoImageAndKeepsThePageOnScreen()
    {
      Start(Page(0,RED)+Page(1,GREEN));
      // Saves every page as a numbered PNG; the message that reports it names the first file.
      Assert.Contains("001.PNG",ClickAnswered("menuPNG",DialogResult.OK));
      using(Bitmap first=new Bitmap(Path.Combine(dir,"image","001.PNG")))
        Assert.True(Has(first,60,200,255,0,0));
      using(Bitmap second=new Bitmap(Path.Combine(dir,"image","002.PNG")))
        Assert.True(Has(second,180,200,0,255,0));
      Assert.Equal("1/2",PageNo);
      Click("menuNext");
      Assert.Equal("2/2",PageNo);
      Assert.Equal("-G-",Columns());

      Directory.Delete(Path.Combine(dir,"image"),true);
      // Cancelling the confirmation leaves no image folder behind.
      ClickAnswered("menuBMP",DialogResult.Cancel);
      Assert.False(Directory.Exists(Path.Combine(dir,"image")));
    }

    [Fact]
    public void OpensAnotherFileAndSavesThePage()
    {
      Start(Page(0,RED));
      string other=Path.Combine(dir,"other.ev2");
      File.WriteAllText(other,Page(1,GREEN)+Page(2,BLUE));
      // The file dialog is answered by typing into it, since it has no DialogResult shortcut here.
      Answer(delegate{ Type("openFileDialog",other); });
      Click("menuOpen");
      Assert.Equal("1/2",PageNo);
      Assert.EndsWith("other.ev2",form.Text);
      Answer(delegate{ Type("saveFileDialog",Path.Combine(dir,"page.png")); });
      Click("menuSave");
      using(Bitmap saved=new Bitmap(Path.Combine(dir,"page.png"))){
        // The file is named .png, and the test expects it saved in PNG format.
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Png,saved.RawFormat);
        Assert.True(Has(saved,180,200,0,255,0));
      }
    }

    // Types a file name into a file dialog and presses its open or save button.
    private void Type(string dialog,string name)
    {
      // Uses the dialog's private name box and button, so the dialog acts as if a user typed the
      // name and pressed the button.
      object d=Field(form,dialog);
      ((ComboBox)Field(d,"fileNameComboBox")).Text=name;
      ((Button)Field(d,"openSaveButton")).PerformClick();
    }

    [Fact]
    public void CopiesThePictureToTheClipboard()
    {
      Start(Page(2,BLUE));
      Click("menuClip");
      // The copied bitmap has the same 400x400 layout, so the blue third column is at x=300.
      using(Bitmap copied=(Bitmap)Clipboard.GetDataObject().GetData(typeof(Bitmap)))
        Assert.True(Has(copied,300,200,0,0,255));
    }

    [Fact]
    public void HelpShowsManualFileInformationAndVersion()
    {
      Start(Page(0,RED)+Page(1,GREEN));
      // Prepare sets Lang false, so the manual, information and version texts are the non-English
      // ones.
      Assert.Contains("全ページ合成",ClickAnswered("menuManual",DialogResult.OK));
      string info=ClickAnswered("menuInfo",DialogResult.OK);
      Assert.Contains(file,info);
      Assert.Contains("ページ数: 2",info);
      Assert.Contains("ELview\nVersion 1.0\n",ClickAnswered("menuVersion",DialogResult.OK));
    }

    [Fact]
    public void PrintsThePageRangeWithinTheFileAndKeepsThePageOnScreen()
    {
      Start(Three);
      Click("menuNext");
      PrintDocument doc=(PrintDocument)Field(form,"printDocument");
      string printed="";
      int from=0;
      // iPage is zero-based, so one is added to record page numbers as shown.
      doc.PrintPage+=delegate{ printed+=(int)Field(form,"iPage")+1; };
      Answer(delegate(Form dialog){ from=doc.PrinterSettings.FromPage; doc.PrinterSettings.ToPage=5; dialog.DialogResult=DialogResult.OK; });
      Click("menuPrint");
      // The dialog opens with the current page, page 2, as the first page to print.
      Assert.Equal(2,from);
      // ToPage 5 lies beyond the file's three pages, and only pages 2 and 3 are printed.
      Assert.Equal("23",printed);
      Assert.Equal("-G-",Columns());
      printed="";
      Answer(delegate{
        // Checks the dialog's "all" option and presses its accept button through private fields,
        // printing every page.
        object dialog=Field(form,"printDialog");
        ((RadioButton)Field(dialog,"radio_all")).Checked=true;
        ((Button)Field(dialog,"accept_button")).PerformClick();
      });
      Click("menuPrint");
      Assert.Equal("123",printed);
    }

    [Fact]
    public void ExitClosesTheForm()
    {
      Start(Page(0,RED));
      Click("menuExit");
      // Exit both closes and disposes the form.
      Assert.True(form.IsDisposed);
    }
  }
}
