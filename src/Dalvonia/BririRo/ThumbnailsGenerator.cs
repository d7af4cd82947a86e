/*
 * Produces resized thumbnails of image files with System.Drawing. vGenerateThumbnail loads the
 * source and computes a size from the requested height and width that keeps the aspect ratio. It
 * redraws the image with high-quality settings and picks a JPEG or PNG encoder through the lazily
 * built Encoders map. The bitmap then goes to vRotateAndSaveImage, which applies the EXIF
 * orientation before writing the file. Its finally block disposes every bitmap it creates, and
 * errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace BririRo
{
    public class ThumbnailsGenerator
    {
        /// <summary>
        /// Get a MIME encoder parameter
        /// </summary>
        /// <param name="mimeType">The MIME type of the Thumbnail. (Supported types are : jpeg,gif,png )</param>
        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            // Keys are stored lowercased, so the lookup ignores case; an unknown type returns null
            // rather than throwing.
            string mimeTypeToLower = mimeType.ToLower();
            ImageCodecInfo info = null;
            if (Encoders.ContainsKey(mimeTypeToLower))
                info = Encoders[mimeTypeToLower];
            return info;
        }

        public static Dictionary<string, ImageCodecInfo> Encoders
        {
            get
            {
                // Filled from the GDI+ image encoders on first use, and again whenever the map is
                // empty, keyed by lowercase MIME type.
                if (encoders == null)
                    encoders = new Dictionary<string, ImageCodecInfo>();
                if (encoders.Count == 0)
                {
                    foreach (ImageCodecInfo info in ImageCodecInfo.GetImageEncoders())
                        encoders.Add(info.MimeType.ToLower(), info);
                }
                return ThumbnailsGenerator.encoders;
            }
        }
        private static Dictionary<string, ImageCodecInfo> encoders;

        /// <summary>
        /// Saves resisedThumb to sPathToSave with the given codec, rotating or flipping it in place
        /// first when an orientation is supplied that maps to a change.
        /// </summary>
        private void vRotateAndSaveImage(ref Bitmap resisedThumb, string sPathToSave, string sOriginalImagePath, ImageCodecInfo jpegCodec, EncoderParameters encoderParams, object oExifOrientationType)
        {
            Bitmap bmpToDispose = null;
            try
            {
                if (oExifOrientationType != null)
                {
                    RotateFlipType orientation = OrientationToFlipType(oExifOrientationType.ToString());
                    if (orientation != RotateFlipType.RotateNoneFlipNone)
                    {
                        resisedThumb.RotateFlip(orientation);
                        resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                    }
                    else
                    {
                        resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                    }
                }
                else
                {
                    resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);
                }
            }
            catch (Exception)
            {
                // Any failure, such as orientation text that int.Parse rejects, falls back to one
                // more save; if that save also throws, the exception propagates.
                resisedThumb.Save(sPathToSave, jpegCodec, encoderParams);                
            }
            finally
            {
                if (bmpToDispose != null)
                    bmpToDispose.Dispose();
            }
        }

        /// <summary>
        /// Maps the EXIF orientation values 1 to 8 to the rotate or flip that shows the image
        /// upright, e.g. 6 gives a 90-degree clockwise turn; any other number means no change, and
        /// non-numeric text makes int.Parse throw.
        /// </summary>
        private static RotateFlipType OrientationToFlipType(string orientation)
        {
            int opt = int.Parse(orientation);
            switch (opt)
            {
                case 1:
                    return RotateFlipType.RotateNoneFlipNone;
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.Rotate180FlipX;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        /// <summary>
        /// nHight and nWidth give the target size, and lImageQuality becomes the encoder Quality
        /// parameter, which for JPEG runs from 0 to 100.
        /// </summary>
        public void vGenerateThumbnail(string sLocalImagePath, string sRemoteImagePath, int nHight, int nWidth, long lImageQuality, object oExifOrientationType)
        {
            Bitmap newBitmap = null;
            Bitmap smallBitmap = null;
            Image img = null;
            try
            {
               
                img = Image.FromFile(sLocalImagePath);
                // Two 180-degree turns cancel, so the pixels end up in their original orientation.
                img.RotateFlip(RotateFlipType.Rotate180FlipNone);
                img.RotateFlip(RotateFlipType.Rotate180FlipNone);

                int newHeight = nHight;
                int newWidth = nWidth;
                // Wide or square source: the width is scaled to keep the ratio at the requested
                // height, e.g. 4000x3000 with nHight 200 gives 266x200 after integer division.
                if (img.Height <= img.Width)
                {
                    //die drehung der bilder wird nicht beruecksichtigt
                    //deswegen wird keinen sinn machen ein bild zu kriegen
                    //weil breit und kurz ist
                    newWidth = img.Width * nHight / img.Height;

                    // Fallback when that width would exceed the source: use the requested width
                    // and scale the height, e.g. 100x50 with nHight 200 first gives 400, so with
                    // nWidth 300 the result is 300x150.
                    if (newWidth > img.Width)
                    {
                        newWidth = nWidth;
                        newHeight = img.Height * nWidth / img.Width;
                    }
                }
                else if (img.Height > img.Width)
                {

                    //siegt das bild bei den alten auf der seite
                    //ist das normaler hochkantes bild
                    //und ist die breite die groesse
                    newHeight = img.Height * nWidth / img.Width;
                    // Tall source: the height was scaled at the requested width, e.g. 3000x4000
                    // with nWidth 300 gives 300x400; when that exceeds the source height, the
                    // requested height is used and the width is scaled from it.
                    if (newHeight > img.Height)
                    {
                        //anscheinend ist es ein flaches bild
                        newWidth = img.Width * nHight / img.Height;
                        newHeight = nHight;
                    }
                }


                // Integer division can yield 0 for extreme ratios, e.g. 1000x1 with nHight 200 and
                // nWidth 300 ends at 300x0, and a Bitmap needs positive sizes.
                if (newWidth <= 0) newWidth = 1;
                if (newHeight <= 0) newHeight = 1;

                // The scaling happens in this constructor; the copy is then drawn onto a fresh
                // bitmap of the same size with high-quality settings, and only that second bitmap
                // is saved.
                smallBitmap = new Bitmap(img, newWidth, newHeight);
                newBitmap = new Bitmap(newWidth, newHeight);


                using (Graphics g = Graphics.FromImage(newBitmap))
                {
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.DrawImage(smallBitmap, 0, 0);
                }

                long qualityLevel = lImageQuality;
                EncoderParameter qualityParam = new EncoderParameter(Encoder.Quality, qualityLevel);
                // JPEG is the default, and a .png or .gif source, compared case-insensitively,
                // gets the PNG encoder instead; a path with no dot makes Substring throw, which
                // reaches the caller.
                ImageCodecInfo jpegCodec = GetEncoderInfo("image/jpeg");

                //if the image was not a jpg than use the right decoder
                string extention = sLocalImagePath.Substring(sLocalImagePath.LastIndexOf('.'));
                if (string.Compare(extention, ".png", true) == 0 || string.Compare(extention, ".gif", true) == 0)
                {
                    jpegCodec = GetEncoderInfo("image/png");
                }

                EncoderParameters encoderParams = new EncoderParameters(1);
                encoderParams.Param[0] = qualityParam;

                // newBitmap is passed by ref, but vRotateAndSaveImage never replaces it, so the
                // finally block below still disposes the same object.
                vRotateAndSaveImage(ref newBitmap, sRemoteImagePath, sLocalImagePath, jpegCodec, encoderParams, oExifOrientationType);
            }
            catch (Exception ex)
            {
                throw (ex);
            }
           
            finally
            {
                // Runs on success and failure alike, releasing the output bitmap, the resized copy
                // and the source image, which Image.FromFile keeps locked on disk until disposed.
                if (newBitmap !=null)
                    newBitmap.Dispose();
                if (smallBitmap != null)
                    smallBitmap.Dispose();
                if (img != null)
                    img.Dispose();
            }
        }
    }
}
