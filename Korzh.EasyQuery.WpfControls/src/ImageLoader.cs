using System;
using System.Windows.Media.Imaging;

namespace Korzh.EasyQuery.WpfControls
{
    public class ImageLoader 
    {
        private static BitmapImage GetImage(string name) {
            return new BitmapImage(new Uri(string.Format("pack://application:,,,/{0};component/Resources/{1}.png", typeof(ImageLoader).Assembly.GetName().Name, name), UriKind.Absolute));
        }

        /// <summary>
        /// The embedded '+' image for columns node
        /// </summary>
        public static BitmapImage ImgAddColumns
        {
            get { return GetImage("ImgAddColumns"); }
        }

        /// <summary>
        /// The embedded '+' image for condition node
        /// </summary>
        public static BitmapImage ImgAddConditions 
        {
            get { return GetImage("ImgAddConditions"); }        
        }

        /// <summary>
        /// The embedded "Tick All" image for columns.
        /// </summary>
        public static BitmapImage ImgSelectAll
        {
            get { return GetImage("ImgSelectAll"); }        
        }

        /// <summary>
        /// The embedded "Untick All" image for columns
        /// </summary>
        public static BitmapImage ImgSelectNone
        {
            get { return GetImage("ImgSelectNone"); }
        }       
    }
}
