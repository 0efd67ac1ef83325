/*
 * Cuts an embedded 4 by 3 icon atlas into twelve white-tinted 80 by 80 technology sprites and
 * swaps them into matching technologies. Load must run first and once: it decodes the PNG, turns
 * brightness into an alpha mask, crops and centres each cell on a padded square, and downsamples
 * it with ResizeMask. Apply later picks a sprite by the research definition's rank and writes it
 * into the private icon field by reflection. If Load did not finish, Apply does nothing.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MELROVAN.DeliveryBootstrap {
    internal static class TechnologyIcons {
        private const int Columns = 4, Rows = 3, Count = 12, NativeIconSize = 80;
        private const string ResourceName = "MELROVAN.DeliveryBootstrap.Assets.technology-icons.png";
        /// <summary>
        /// Reflection handle on the technology's icon sprite field; Load throws before doing any
        /// work if it is null, and Apply relies on that check.
        /// </summary>
        private static readonly FieldInfo IconField = typeof(TechProto).GetField("_iconSprite", BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public);
        /// <summary>
        /// Assigned only after all twelve sprites exist, so a failed Load leaves it null and a
        /// later call retries.
        /// </summary>
        private static Sprite[] _sprites;
        internal static void Load() {
            if (_sprites != null) return;
            if (IconField == null) throw new MissingFieldException(typeof(TechProto).FullName, "_iconSprite");
            byte[] bytes;
            using (var stream=typeof(TechnologyIcons).Assembly.GetManifestResourceStream(ResourceName)) {
                if (stream==null) throw new InvalidDataException("Embedded technology icon atlas missing.");
                using(var memory=new MemoryStream()){stream.CopyTo(memory);bytes=memory.ToArray();}
            }
            var atlas=new Texture2D(2,2,TextureFormat.RGBA32,false); var generated=new Sprite[Count]; var textures=new Texture2D[Count];
            try {
                // The size must divide evenly so every cell gets the same integer width and
                // height.
                if(!atlas.LoadImage(bytes,false)||atlas.width%Columns!=0||atlas.height%Rows!=0) throw new InvalidDataException("Technology atlas must have twelve equal cells in a 4 by 3 grid.");
                var pixels=atlas.GetPixels32();
                // The brightest channel becomes the opacity, scaled by the source alpha, with 224
                // and above treated as full. For example, opaque (100,50,30) gives alpha 100, and
                // (230,0,0) at alpha 128 gives 128. Results of 8 or less become 0 and 248 or more
                // become 255, and the colour is always 245 grey.
                for(int i=0;i<pixels.Length;i++) {var p=pixels[i];var maximum=Math.Max(p.r,Math.Max(p.g,p.b));var alpha=p.a*(maximum>=224?255:maximum)/255;pixels[i]=new Color32(245,245,245,alpha<=8?(byte)0:alpha>=248?(byte)255:(byte)alpha);}
                int cellWidth=atlas.width/Columns,cellHeight=atlas.height/Rows;
                for(int index=0;index<Count;index++) {
                    // Unity stores rows bottom-up, so index 0 starts on the atlas's top image row.
                    // With a 400 by 300 atlas, index 5 has left 100 and top 100.
                    int left=(index%Columns)*cellWidth,top=atlas.height-(index/Columns+1)*cellHeight,minX=cellWidth,minY=cellHeight,maxX=-1,maxY=-1;
                    // Finds the bounding box of pixels with alpha above 32, in cell-local
                    // coordinates.
                    for(int y=0;y<cellHeight;y++)for(int x=0;x<cellWidth;x++) if(pixels[(top+y)*atlas.width+left+x].a>32) {minX=Math.Min(minX,x);minY=Math.Min(minY,y);maxX=Math.Max(maxX,x);maxY=Math.Max(maxY,y);}
                    if(maxX<minX||maxY<minY) throw new InvalidDataException("Empty technology icon cell "+index);
                    // Adds a 2-pixel margin, clamped to the cell.
                    minX=Math.Max(0,minX-2);minY=Math.Max(0,minY-2);maxX=Math.Min(cellWidth-1,maxX+2);maxY=Math.Min(cellHeight-1,maxY+2);
                    // A 60 by 50 box gives side 60, padding max(8, 5) = 8 and outputSide 76.
                    int width=maxX-minX+1,height=maxY-minY+1,side=Math.Max(width,height),padding=Math.Max(8,(side+11)/12),outputSide=side+2*padding;
                    var output=new Color32[outputSide*outputSide];
                    for(int i=0;i<output.Length;i++) output[i]=new Color32(245,245,245,0);
                    // That 60 by 50 box is placed at (8, 13), which centres it.
                    int destinationX=(outputSide-width)/2,destinationY=(outputSide-height)/2;
                    for(int y=0;y<height;y++) Array.Copy(pixels,(top+minY+y)*atlas.width+left+minX,output,(destinationY+y)*outputSide+destinationX,width);
                    var texture=new Texture2D(NativeIconSize,NativeIconSize,TextureFormat.RGBA32,false); texture.name="MELROVAN.TechIcon."+index; texture.filterMode=FilterMode.Bilinear; texture.wrapMode=TextureWrapMode.Clamp; texture.hideFlags=HideFlags.HideAndDontSave; textures[index]=texture;
                    texture.SetPixels32(ResizeMask(output,outputSide)); texture.Apply(false,false);
                    generated[index]=Sprite.Create(texture,new Rect(0,0,NativeIconSize,NativeIconSize),new Vector2(.5f,.5f),100f); generated[index].name="MELROVAN.TechIcon."+index; generated[index].hideFlags=HideFlags.HideAndDontSave;
                }
                _sprites=generated;
            } catch {
                // Removes partly built sprites and textures so a failure leaks nothing, then
                // rethrows.
                foreach(var sprite in generated) if(sprite!=null)UnityEngine.Object.Destroy(sprite);
                foreach(var texture in textures) if(texture!=null)UnityEngine.Object.Destroy(texture);
                throw;
            } finally { UnityEngine.Object.Destroy(atlas); }
        }
        /// <summary>
        /// Area-averaging downsample of the alpha channel only. Each output pixel sums source alpha
        /// weighted by overlap area. It then divides by scale squared, the source area one output
        /// pixel covers.
        /// </summary>
        private static Color32[] ResizeMask(Color32[] source,int side) {
            var result=new Color32[NativeIconSize*NativeIconSize]; double scale=(double)side/NativeIconSize,denominator=scale*scale;
            // Clamping to side keeps the ceiling inside the source when scale is fractional, such
            // as 76/80 = 0.95.
            for(int y=0;y<NativeIconSize;y++) { double top=y*scale,bottom=(y+1)*scale; int firstRow=(int)Math.Floor(top),lastRow=Math.Min(side,(int)Math.Ceiling(bottom));
                for(int x=0;x<NativeIconSize;x++) { double left=x*scale,right=(x+1)*scale; int firstColumn=(int)Math.Floor(left),lastColumn=Math.Min(side,(int)Math.Ceiling(right)); double coverage=0;
                    for(int sy=firstRow;sy<lastRow;sy++) { double overlapY=Math.Min(bottom,sy+1)-Math.Max(top,sy); for(int sx=firstColumn;sx<lastColumn;sx++) { double overlapX=Math.Min(right,sx+1)-Math.Max(left,sx); coverage+=source[sy*side+sx].a*overlapX*overlapY; } }
                    result[y*NativeIconSize+x]=new Color32(245,245,245,(byte)Math.Max(0,Math.Min(255,Math.Round(coverage/denominator))));
                }
            }
            return result;
        }
        /// <summary>
        /// A non-upgrade uses sprite 0, and an exchange tier uses its tier number. Other upgrades
        /// use 5 + Level, so Level 3 maps to 8. Any rank outside 0 to 11 throws.
        /// </summary>
        internal static void Apply(TechProto tech) { if(_sprites==null) return; var definition=MELROVAN.Core.TradeResearch.Find(tech.ID); if(definition==null) return; int rank=!definition.Upgrade?0:(definition.ExchangeTier>0?definition.ExchangeTier:5+definition.Level); if(rank<0||rank>=_sprites.Length) throw new InvalidDataException("Technology icon rank is out of range."); IconField.SetValue(tech,_sprites[rank]); }
    }
}
