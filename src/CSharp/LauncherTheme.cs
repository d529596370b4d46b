/*
 * Holds the launcher's light or dark colour set and paints a decorative landscape panel from it.
 * LauncherTheme.Create picks every colour from the light flag, and Load and Save persist only that
 * flag as "light" or "dark" in launcher-theme.txt. LauncherLandscape does nothing until its
 * Palette is assigned, then draws sky, grid, road, scattered props and ground in that order, each
 * layer over the previous one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace SYRONEX {
internal sealed class LauncherLandscape:Panel {
 public LauncherTheme Palette;
 public LauncherLandscape(){DoubleBuffered=true;}
 protected override void OnPaint(PaintEventArgs e){
  base.OnPaint(e);
  if(Palette==null||Width<1||Height<1)return;
  Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
  int w=Width,h=Height;
  using(LinearGradientBrush sky=new LinearGradientBrush(ClientRectangle,Palette.Light?Color.FromArgb(189,216,241):Color.FromArgb(48,62,60),Palette.Background,90F))g.FillRectangle(sky,ClientRectangle);
  // Lines run 60 px apart in both diagonal directions; starting x at -h lets lines that begin left
  // of the panel still cross its lower-left area.
  using(Pen grid=new Pen(Color.FromArgb(25,Palette.Accent),1F)){for(int x=-h;x<w+h;x+=60)g.DrawLine(grid,x,0,x+h,h);for(int x=0;x<w+h;x+=60)g.DrawLine(grid,x,0,x-h,h);}
  // With w=600 and h=300 the road runs (400,-20), (300,100), (450,200), (300,320), overshooting
  // the top and bottom edges by 20 px.
  Point[] road=new []{new Point(w*2/3,-20),new Point(w/2,h/3),new Point(w*3/4,h*2/3),new Point(w/2,h+20)};
  using(Pen shadow=new Pen(Color.FromArgb(65,Palette.Muted),42F)){shadow.LineJoin=LineJoin.Round;g.DrawLines(shadow,road);}
  using(Pen center=new Pen(Color.FromArgb(110,Palette.Accent),1F)){center.DashStyle=DashStyle.Dash;g.DrawLines(center,road);}
  // The fixed seed makes the props land in the same places on every repaint of a given size.
  Random random=new Random(108600);
  // Points in the left third are skipped; each kept prop is a diamond of half-width s, and every
  // third index uses the accent colour.
  for(int i=0;i<80;i++){int x=random.Next(w),y=random.Next(h);if(x<w/3)continue;int s=random.Next(9,32);using(SolidBrush prop=new SolidBrush(Color.FromArgb(Palette.Light?65:95,i%3==0?Palette.Accent:Palette.Muted)))g.FillPolygon(prop,new[]{new Point(x,y-s),new Point(x+s,y-s/2),new Point(x,y),new Point(x-s,y-s/2)});}
  using(SolidBrush ground=new SolidBrush(Color.FromArgb(Palette.Light?170:205,Palette.Background)))g.FillRectangle(ground,0,h*2/3,w,h/3);
 }
}
internal sealed class LauncherTheme {
 public bool Light;
 public Color Background,Surface,Text,Muted,Accent,Border;
 public static LauncherTheme Create(bool light){
  return new LauncherTheme{Light=light,
   Background=light?Color.FromArgb(232,240,250):Color.FromArgb(26,29,34),
   Surface=light?Color.FromArgb(248,251,255):Color.FromArgb(38,42,49),
   Text=light?Color.FromArgb(33,54,78):Color.FromArgb(240,240,235),
   Muted=light?Color.FromArgb(85,112,139):Color.FromArgb(165,174,181),
   Accent=light?Color.FromArgb(57,126,207):Color.FromArgb(223,179,87),
   Border=light?Color.FromArgb(166,193,224):Color.FromArgb(100,87,61)};
 }
 /// <summary>
 /// Any trimmed content other than "light", or any read failure, yields the dark theme.
 /// </summary>
 public static LauncherTheme Load(string directory){try{return Create(File.ReadAllText(Path.Combine(directory,"launcher-theme.txt")).Trim()=="light");}catch{return Create(false);}}
 public void Save(string directory){Directory.CreateDirectory(directory);File.WriteAllText(Path.Combine(directory,"launcher-theme.txt"),Light?"light":"dark");}
}
}
