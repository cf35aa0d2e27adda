/*
 * Shows a borderless pop-up form that draws a virtual detector display from skin images and slides
 * it onto the screen when alerts arrive. A collector thread polls the native library with
 * WaitReadV1 and queues each 32-bit block. OnDisplay, which sends all form work through Invoke,
 * moves changed blocks into currentBlock, calls Popup and, on every pass, calls OnTimer to step
 * the Hidden, Showing, Visible and Hiding animation. The Lit, Valid and character properties
 * decode currentBlock through the bit masks, and OnPaintBackground and updateSound read them to
 * pick layers to draw and sounds to play. LoadSkin parses skin.xml into the layers table under the
 * skinLoading mutex, which the Background property also takes.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using System.Xml;

namespace VirtualV1
{
	public partial class Display : System.Windows.Forms.Form
	{
		public const string ApplicationName = "V1 Virtual Display";
		public const string DefaultSkinName = "V1";
		public const string SkinXMLName = @"skin.xml";

		/// <summary>
		/// Layer values are keys into the layers table and, parsed case-insensitively, the Name
		/// attribute of each skin Element. Code adds offsets to them, so each run must stay
		/// contiguous and in order: Strength0 to Strength8 (offset is the signal level), iStrength1
		/// to iStrength8 (one per strength bit), Count1 through Mi (matched by position to
		/// characterMaskArray) and iChar1 to iChar7 (matched to iCharArray).
		/// </summary>
		public enum Layer
		{
			None = -1,
		    Background = 0,
			Forward = 1, First = Forward,
			Sides,
			Rear,
            Laser,
            Ka,
			K,
			X,
            Strength0,
            Strength1,
            Strength2,
            Strength3,
            Strength4,
            Strength5,
            Strength6,
            Strength7,
            Strength8,
            iStrength1,
            iStrength2,
            iStrength3,
            iStrength4,
            iStrength5,
            iStrength6,
            iStrength7,
            iStrength8,
            Connected,
            DisplayNone,
            /// <summary>
            /// Count1 is pinned to 27, one past DisplayNone, so DisplayFirst through DisplayLast
            /// (27 to 49) span the 23 entries of characterMaskArray.
            /// </summary>
            Count1 = 27, DisplayFirst = Count1, 
            Count2,
            Count3,
            Count4,
            Count5,
            Count6,
            Count7,
            Count8,
            Count9,
            Count0,
            Dot,
            All,
            Logic,
            AdvancedLogic,
            P,
            B,
            C,
            D,
            E,
            F,
            G,
            H,
            Mi, DisplayLast = Mi, 
            iChar1,
            iChar2,
            iChar3,
            iChar4,
            iChar5,
            iChar6,
            iChar7,
            DisplayAll, Last = DisplayAll, Count
		}

		/// <summary>
		/// Popup moves Hidden to Showing, or Hiding back to Showing; OnTimer moves Showing to
		/// Visible, Visible to Hiding, and Hiding through Hide to Hidden.
		/// </summary>
		enum State
		{
			Hidden = 0,
			Showing,
			Visible,
			Hiding
		}
		/// <summary>
		/// Delay in milliseconds between animation steps; it feeds the Interval deadline.
		/// </summary>
		const int UpdateTime = 10;//mSeconds

		/// <summary>
		/// Skin images keyed by Layer; looking up a layer the skin does not define returns null,
		/// which the drawing code checks before each DrawImage.
		/// </summary>
		class ImageInfoHash : Hashtable
		{
		    /// <summary>
		    /// Disposes every stored ImageInfo before emptying the table; LoadSkin uses this both
		    /// for the replaced table and for a half-built one.
		    /// </summary>
		    public override void Clear()
		    {
		        foreach (ImageInfo info in Values)
		            info.Dispose();
		        base.Clear ();
		    }
		    /// <summary>
		    /// Hides the Hashtable indexer with a typed one that unboxes the key as Layer and casts
		    /// the value to ImageInfo.
		    /// </summary>
		    public new ImageInfo this[object key]		
			{
				get
				{
					return (ImageInfo) base [(Layer) key];
				}
				set
				{
					base [(Layer) key] = value;
				}
			}
		}

		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem exitMenuItem;
		private System.Windows.Forms.MenuItem optionsFormMenuItem;
		private ImageInfoHash layers;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private OptionsForm optionsForm = null;
		/// <summary>
		/// calculateRectangles refreshes this before each animation, passing the current value so
		/// the same screen's working area is read again.
		/// </summary>
		protected Rectangle workAreaRectangle = Screen.GetWorkingArea(new Rectangle());
		State state = State.Hidden;
		private System.Windows.Forms.Timer skinViewTimer;
		private System.Threading.Thread readThread;
		private int mouseOverPopup = 0;
		/// <summary>
		/// Set by CreateRegion from the skin's Aspect; the region, every layer target and therefore
		/// the form height are scaled by it.
		/// </summary>
		private float heightMultiplier = 1.0f;
		private float widthMultiplier = 1.0f;
		/// <summary>
		/// Set by shutDown and read by Main after Application.Run returns, to decide whether to
		/// launch the executable again.
		/// </summary>
		private static bool restart = false;
		private static Display instance = null;
		public string DefaultSkinDirectory;
		public string SkinXMLPath;
		private System.Windows.Forms.MenuItem skinMenuItem;
		private System.Windows.Forms.MenuItem reloadSkinMenuItem;
		private System.Windows.Forms.MenuItem skinViewModeMenuItem;
		private System.Windows.Forms.MenuItem skinViewActiveMenuItem;
		private System.Windows.Forms.MenuItem skinViewPlayMenuItem;
		private System.Windows.Forms.MenuItem skinViewPauseMenuItem;
		private System.Windows.Forms.MenuItem skinViewNextMenuItem;
		private System.Windows.Forms.MenuItem skinViewPreviousMenuItem;
		/// <summary>
		/// Tray icon shown while not connected; when null, OnDisplay leaves the icon unchanged.
		/// </summary>
		private Icon disabledIcon = null;


		#region Bit masks

		#region General device bit masks
        /// <summary>
        /// Masks are written most significant bit first, so the leftmost of the 32 characters is
        /// bit 31; connectedMask is bit 31, muteMask bit 30 and xMask bit 0.
        /// </summary>
        readonly static uint bootMask1 = intFromBitString("10111111111111111111110011111101");
        readonly static uint bootMask2 = intFromBitString("11111111111111111111110011111101");
        readonly static uint muteMask = intFromBitString("01000000000000000000000000000000");
        /// <summary>
        /// Covers bits 29 to 25 and 15 to 14, the seven bits that choose the displayed character;
        /// DisplayCharacter compares the block masked by this value against each entry of
        /// characterMaskArray.
        /// </summary>
        readonly static uint characterMask = intFromBitString("00111110000000001100000000000000");
        /// <summary>
        /// Bits 23 to 16 carry the eight strength indicators, with strength0Mask the lowest; the
        /// strength properties shift that bit upward to test each one.
        /// </summary>
        readonly static uint strengthMask = intFromBitString("00000000111111110000000000000000");
        readonly static uint strength0Mask = intFromBitString("00000000000000010000000000000000");
        readonly static uint kMask = intFromBitString("00000000000000000010000000000000");
        readonly static uint kaMask = intFromBitString("00000000000000000001000000000000");
        readonly static uint laserMask = intFromBitString("00000000000000000000100000000000");
        readonly static uint xMask = intFromBitString("00000000000000000000000000000001");

        /// <summary>
        /// Each of these three masks spans three adjacent bits; the Lit properties need any one
        /// set, while the Valid properties need all three equal.
        /// </summary>
        readonly static uint frontMask = intFromBitString("00000000000000000000011100000000");
        readonly static uint sideMask = intFromBitString("00000000000000000000000011100000");
        readonly static uint rearMask = intFromBitString("00000000000000000000000000011100");
        readonly static uint characterdpMask = intFromBitString("00000001000000000000000000000000");
        readonly static uint connectedMask = intFromBitString("10000000000000000000000000000000");
        readonly static uint reservedMask = intFromBitString("00000000000000000000000000000010");
        #endregion

        #region Characters bit masks
        readonly static uint characterAMask = intFromBitString("00101110000000001100000000000000");
        readonly static uint characterLMask = intFromBitString("00110000000000000100000000000000");
        readonly static uint characterlMask = intFromBitString("00110000000000000000000000000000");
        readonly static uint characterPMask = intFromBitString("00100110000000001100000000000000");
        readonly static uint characterBMask = intFromBitString("00111000000000001100000000000000");
        readonly static uint characterCMask = intFromBitString("00110010000000000100000000000000");
        readonly static uint characterDMask = intFromBitString("00111100000000001000000000000000");
        readonly static uint characterEMask = intFromBitString("00110010000000001100000000000000");
        readonly static uint characterFMask = intFromBitString("00100010000000001100000000000000");
        readonly static uint characterGMask = intFromBitString("00111010000000000100000000000000");
        readonly static uint characterHMask = intFromBitString("00101100000000001100000000000000");
        readonly static uint characterMiMask = intFromBitString("00010010000000001000000000000000");
        readonly static uint character1Mask = intFromBitString("00001100000000000000000000000000");
        readonly static uint character2Mask = intFromBitString("00110110000000001000000000000000");
        readonly static uint character3Mask = intFromBitString("00011110000000001000000000000000");
        readonly static uint character4Mask = intFromBitString("00001100000000001100000000000000");
        readonly static uint character5Mask = intFromBitString("00011010000000001100000000000000");
        readonly static uint character6Mask = intFromBitString("00111010000000001100000000000000");
        readonly static uint character7Mask = intFromBitString("00001110000000000000000000000000");
        readonly static uint character8Mask = intFromBitString("00111110000000001100000000000000");
        readonly static uint character9Mask = intFromBitString("00001110000000001100000000000000");
        readonly static uint character0Mask = intFromBitString("00111110000000000100000000000000");
        /// <summary>
        /// Order must match Layer from Count1 to Mi, since DisplayCharacter indexes this array by
        /// layer minus DisplayFirst; Dot pairs with characterdpMask, All with characterAMask, Logic
        /// with characterlMask and AdvancedLogic with characterLMask.
        /// </summary>
        readonly static uint[] characterMaskArray = new uint[]{character1Mask, character2Mask,
                                                               character3Mask, character4Mask,
                                                               character5Mask, character6Mask,
                                                               character7Mask, character8Mask,
                                                               character9Mask, character0Mask,
                                                               characterdpMask, characterAMask,
                                                               characterlMask, characterLMask,
                                                               characterPMask, characterBMask,
                                                               characterCMask, characterDMask,
                                                               characterEMask, characterFMask,
                                                               characterGMask, characterHMask,
                                                               characterMiMask};
        #endregion

        #region iCharacter bit masks
        readonly static uint iChar1Mask = intFromBitString("00000010000000000000000000000000");
        readonly static uint iChar2Mask = intFromBitString("00000000000000001000000000000000");
        readonly static uint iChar3Mask = intFromBitString("00010000000000000000000000000000");
        readonly static uint iChar4Mask = intFromBitString("00000000000000000100000000000000");
        readonly static uint iChar5Mask = intFromBitString("00000100000000000000000000000000");
        readonly static uint iChar6Mask = intFromBitString("00100000000000000000000000000000");
        readonly static uint iChar7Mask = intFromBitString("00001000000000000000000000000000");
        /// <summary>
        /// Each mask is one bit of characterMask, and together they cover all seven; index i pairs
        /// with layer iChar1 plus i.
        /// </summary>
        readonly static uint[] iCharArray = new uint[]{iChar1Mask, iChar2Mask, iChar3Mask,
                                                       iChar4Mask, iChar5Mask, iChar6Mask,
                                                       iChar7Mask};
        #endregion
        #endregion

        private MenuItem restartMenuItem;
        /// <summary>
        /// Held by LoadSkin and the Background getter so no reader sees layers mid-swap; a Mutex is
        /// reentrant, so paints raised on the loading thread inside LoadSkin still pass.
        /// </summary>
        private Mutex skinLoading = new Mutex();
        private MenuItem showMenuItem;
        private bool inProgrammingMode = false;

        private MenuItem skinBuilderMenuItem;
        Mutex timerMutex = new Mutex();



        /// <summary>
        /// When true, painting shows skin layers one at a time instead of decoding currentBlock,
        /// and VisibleAlert keeps the form up.
        /// </summary>
        private bool skinViewMode = false;
        /// <summary>
        /// Latest word from the device, written by OnDisplay when a different block arrives and
        /// read by painting, the sound thread and every Lit, Valid and character property.
        /// </summary>
        private uint currentBlock = 0;



        /// <summary>
        /// Per-skin switches read from the Background node in CreateRegion; when that node has no
        /// TransparentColor they keep the previous skin's values.
        /// </summary>
        bool alwaysShowMode = false;
        bool accumulateStrength = false;
        /// <summary>
        /// DisplayNone lies below every character layer, so this default turns cumulative counting
        /// off.
        /// </summary>
        Layer accumulateCount = Layer.DisplayNone;
        private MenuItem playbackLogItem;
        private MenuItem separatorItem2;
        private MenuItem separatorItem1;

        [ DllImport("api\\iV1VD.dll", EntryPoint="MuteV1", CallingConvention=CallingConvention.Cdecl) ]
        private static extern int MuteV1(int mute);

        [ DllImport("api\\iV1VD.dll", EntryPoint="PlaybackLogV1", CallingConvention=CallingConvention.Cdecl) ]
        private static extern int PlaybackLogV1([MarshalAs(UnmanagedType.LPArray, SizeParamIndex=0)] char[] filename, int mute);

        [ DllImport("api\\iV1VD.dll", EntryPoint="InPlaybackLogV1", CallingConvention=CallingConvention.Cdecl) ]
        private static extern int InPlaybackLogV1();

        [ DllImport("api\\iV1VD.dll", EntryPoint="StopLogPlaybackV1", CallingConvention=CallingConvention.Cdecl) ]
        private static extern int StopLogPlaybackV1();

        /// <summary>
        /// collect queues each result of this call as one block.
        /// </summary>
        [ DllImport("api\\iV1VD.dll", EntryPoint="WaitReadV1", CallingConvention=CallingConvention.Cdecl) ]
        private static extern uint WaitReadV1(uint timeout, uint wait);
		/// <summary>
		/// Called with 4, the Win32 SW_SHOWNOACTIVATE command, so the pop-up appears without taking
		/// focus.
		/// </summary>
		[ DllImport("user32.dll") ]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static DateTime start = DateTime.Now;




        public static Display Instance
        {
            get
            {
                return instance;
            }
        }

		/// <summary>
		/// MessageBox.Show blocks until dismissed, so the caller stops there before the message is
		/// also written to the error log.
		/// </summary>
		public static void DisplayLog(String message)
		{
			MessageBox.Show(message);
			ErrorLog.WriteLine(message);
		}

		/// <summary>
		/// The Path text is appended directly to path, so path must end in a separator. Returns
		/// null when the node or Path is missing, the text is empty, or loading fails, the last
		/// also reported through DisplayLog. fileName receives the Path text whenever a Path child
		/// exists.
		/// </summary>
		public static Bitmap LoadBitmap(String path, XmlNode node, ref String fileName)
		{
			Bitmap bitmap = null;

			if(null != node)
			{
				XmlNode child = node.SelectSingleNode("Path");

				if(null != child)
				{
					try
					{
						fileName = child.InnerText;

						if(fileName != "")
							bitmap = new Bitmap(path + fileName);
					}
					catch(System.Exception)
					{
						DisplayLog("Unable to load the file " + child.InnerText + ":\n\n" + node.InnerXml);
					}
				}
			}

			return bitmap;
		}

		/// <summary>
		/// Builds the form's shape from the background bitmap and, as a side effect, applies the
		/// skin-wide settings in the same node: TransparencyKey, heightMultiplier from Aspect, and
		/// the accumulate and always-show switches. Without a TransparentColor child it returns the
		/// plain bitmap rectangle and changes none of these; on any parse error it logs and returns
		/// the form's current Region.
		/// </summary>
		public Region CreateRegion(Bitmap bitmap, XmlNode node)
		{
			XmlNode child = node.SelectSingleNode("TransparentColor");

			try
			{
				if(null != child)
				{
					String transparentColorString = child.InnerText.ToLower();

					if(transparentColorString.StartsWith("0x"))
						transparentColorString = transparentColorString.Remove(0,2);

					// Hex text, with or without a 0x prefix; FromArgb reads the value as ARGB, so
					// its top byte is the alpha.
					int transparentColor = int.Parse(transparentColorString, System.Globalization.NumberStyles.AllowHexSpecifier);

					TransparencyKey = System.Drawing.Color.FromArgb(transparentColor);

					heightMultiplier = 1.0f;
					child = node.SelectSingleNode("Aspect");

					if(null != child)
					{
						float aspectRatio = float.Parse(child.InnerText);

						// A skin Aspect of 1.0 with an option Aspect of 1.25 gives a multiplier of
						// 1.25, turning a 100-pixel-high bitmap into 125 region rows.
						if(aspectRatio != Options.Instance.Aspect)
							heightMultiplier=Options.Instance.Aspect / aspectRatio;
					}

					child = node.SelectSingleNode("AccumulateCount");

					if(null != child)
					{
						// Parsed case-insensitively as a Layer name such as Count9; characters
						// from Count1 up to it are then drawn cumulatively.
						accumulateCount = (Layer) Enum.Parse(accumulateCount.GetType(), child.InnerText, true);
					}
					else
					{
						accumulateCount = Layer.DisplayNone;
					}

					child = node.SelectSingleNode("AccumulateStrength");

					if(null != child)
					{
						accumulateStrength = bool.Parse(child.InnerText);
					}
					else
					{
						accumulateStrength = false;
					}

					child = node.SelectSingleNode("AlwaysShowMode");

					if(null != child)
					{
						alwaysShowMode = bool.Parse(child.InnerText);
					}
					else
					{
						alwaysShowMode = false;
					}
				}
				else
				{
					return new Region(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height));
				}
			}
			catch(Exception e)
			{
				ErrorLog.WriteLine(e, "Failed creating region");
				return Region;
			}

			int height = (int)(heightMultiplier * bitmap.Height);
			int width = (int)(widthMultiplier * bitmap.Width);
			System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();

			// Walks the scaled grid and maps each point back to a source pixel by dividing by the
			// multipliers; each run of non-transparent pixels on a row becomes a one-pixel-high
			// rectangle. For a source row transparent, opaque, opaque, transparent, the run is x 1
			// with width 2. The for loop's x++ then steps past the transparent pixel that ended
			// the run.
			for(int y = 0; y < height; y++)
			{
				for(int x = 0; x < width; x++)
				{
					if(bitmap.GetPixel((int)(x / widthMultiplier), (int)(y / heightMultiplier)) != this.TransparencyKey)
					{
						int xStart = x;

						while((x < width) && (bitmap.GetPixel((int)(x / widthMultiplier), (int)(y / heightMultiplier)) != this.TransparencyKey))
							x++;

						System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(xStart, y, x - xStart, 1);

						path.AddRectangle(rectangle);
					}
				}
			}

			Region region = new Region(path);

			path.Dispose();

			return region;
		}

		/// <summary>
		/// index 0 to 7 tests bits 16 to 23; OnPaintBackground pairs index i with layer iStrength1
		/// plus i.
		/// </summary>
		public bool isSignalLedLit(int index)
		{
			uint bits = currentBlock & strengthMask;
			uint mask = strength0Mask;

			mask <<= index;

			return (mask & bits) != 0;
		}

		/// <summary>
		/// True when the strength bits read as a meter level rather than separate LEDs: from bit 16
		/// upward their on/off state may change at most once, and at each unchanged position the
		/// skin must supply Strength1 plus j. Bits 16 to 18 lit with the rest clear change once at
		/// j 3 and pass if those images exist; bits 16 and 18 lit change twice and fail.
		/// </summary>
		public bool isSignalStrengthMeter
		{
			get
			{
				uint bits = currentBlock & strengthMask;
				
				if(bits == 0) //all leds lit == meter
					return true;

				uint mask = strength0Mask;
				bool match = ((mask & bits) != 0);
				int mismatchCount = 0;

				for(int j = 0; j < 8; j++)
				{
					//the strength leds are all lit in sequence only for the meter mode
					if((((mask & bits) != 0) == match) == false)
					{
						++mismatchCount;
						match = !match;
						if(mismatchCount > 1)
							return false;
					}
					else if(layers[Layer.Strength1 + j] == null)
						return false;

					mask <<= 1;
				}

				return true;
			}
		}

		/// <summary>
		/// Outside skin view it counts consecutive set bits from bit 16 until the first clear one,
		/// so bits 16 to 18 set give Strength3; bits above 23 are masked off, so the count stops at
		/// 8. In skin view the low three bits of currentBlock are the level instead.
		/// </summary>
		public Layer SignalStrength
		{
			get
			{
                uint strength;

                if (skinViewMode)
                {
                    strength = (currentBlock & 7);
                }
                else
                {
                    uint bits = currentBlock & strengthMask;
                    strength = 0;

                    for (uint bit = strength0Mask; (bits & bit) != 0; bit = (bit << 1))
                        strength++;
                }




				return (Layer) ((int) strength + (int) Layer.Strength0);
			}
		}
		public bool Muted
		{
			get
			{
				return ((currentBlock & muteMask) != 0);
			}
		}
		public bool ForwardLit
		{
			get
			{
				return ((currentBlock & frontMask) != 0);
			}
		}

        /// <summary>
        /// A partial pattern such as only bit 8 of the three forward bits gives false.
        /// </summary>
        public bool ForwardValid
        {
            get
            {
                uint valid = (currentBlock & frontMask);
                return (valid == 0) || (valid == frontMask);
            }
        }

        /// <summary>
        /// usbConnected is false only when the block is exactly reservedMask; a block of zero
        /// leaves usbConnected true but isConnected false, which OnDisplay reports in the tray
        /// text.
        /// </summary>
        public bool isConnected
        {
            get
            {
                return usbConnected & (currentBlock != 0);
            }
        }

        public bool usbConnected
        {
            get
            {
                return currentBlock != reservedMask;
            }
        }

		public bool SidesLit
		{
			get
			{
				return ((currentBlock & sideMask) != 0);
			}
		}

        public bool SidesValid
        {
            get
            {
                uint valid = (currentBlock & sideMask);
                return (valid == 0) || (valid == sideMask);
            }
        }

		public bool RearLit
		{
			get
			{
				return ((currentBlock & rearMask) != 0);
			}
		}

        public bool RearValid
        {
            get
            {
                uint valid = (currentBlock & rearMask);
                return (valid == 0) || (valid == rearMask);
            }
        }

        public bool LaserLit
        {
            get
            {
                return ((currentBlock & laserMask) != 0);
            }
        }

        public bool KaLit
        {
            get
            {
                return ((currentBlock & kaMask) != 0);
            }
        }

        public bool KLit
        {
            get
            {
                return ((currentBlock & kMask) != 0);
            }
        }

        public bool XLit
        {
            get
            {
                return ((currentBlock & xMask) != 0);
            }
        }

        public bool DotLit
        {
            get
            {
                return ((currentBlock & characterdpMask) != 0);
            }
        }
        /// <summary>
        /// Remembered by DisplayCharacter for alwaysShowMode; None means nothing to keep drawing.
        /// </summary>
        Layer lastLitLayer = Layer.None;
        /// <summary>
        /// Returns the first layer from Count1 to Mi whose pattern equals the block's character
        /// bits, or DisplayNone. A match on All, Logic or AdvancedLogic is stored in lastLitLayer,
        /// cleared only when the block is zero or just the reserved bit. A block whose character
        /// bits are only 27 and 26 matches character1Mask and returns Count1.
        /// </summary>
        public Layer DisplayCharacter
        {
            get
            {
                for (uint chr = (uint)Layer.DisplayFirst; (chr <= (uint)Layer.DisplayLast); chr++)
                {
                    uint chrMask = characterMaskArray[chr - (uint)Layer.DisplayFirst];
                    Layer lit = (Layer)chr;
                    if ((characterMask & currentBlock) == chrMask)
                    {
                        if (lit == Layer.All || lit == Layer.AdvancedLogic || lit == Layer.Logic)
                            lastLitLayer = lit;
                        return lit;
                    }
                }
                if (currentBlock == 0 || currentBlock == reservedMask)
                    lastLitLayer = Layer.None;

                return Layer.DisplayNone;
            }
        }
        /// <summary>
        /// index must be 0 to 6, the bounds of iCharArray.
        /// </summary>
        public bool DisplayLedLit(int index)
        {
            uint bits = currentBlock & iCharArray[index];
            return (bits != 0);
        }

		/// <summary>
		/// Each tick advances to the next layer the skin defines, stopping early on returning to
		/// the starting layer or reaching DisplayAll, which draws all layers together. It then
		/// reloads the skin from disk, so skin file edits show on the next tick, and calls Popup,
		/// which skin view lets through VisibleAlert.
		/// </summary>
		private void SkinViewTick(Object sender, EventArgs args)
		{
			Layer startLayer = this.SkinViewLayer;

			do
			{
				SkinViewLayer++;
			}while((layers[SkinViewLayer] == null) && (SkinViewLayer != startLayer) && (SkinViewLayer != Layer.DisplayAll));

			this.reloadSkinMenuItem_Click(null, null);

			this.Popup();
		}

        Layer skinViewLayer = Layer.Background;

        /// <summary>
        /// Turning the mode on creates a 500 ms timer and starts it through the Play handler, which
        /// also sets the menu states; turning it off disables the playback items and stops and
        /// drops the timer. Assigning the current value does nothing.
        /// </summary>
        public bool SkinViewMode
        {
            get
            {
                return skinViewMode;
            }
            set
            {
                if (value != skinViewMode)
                {
                    skinViewMode = value;
        
                    if (skinViewMode)
                    {
                        skinViewTimer = new System.Windows.Forms.Timer();
                        skinViewTimer.Interval = 500;
                        skinViewTimer.Tick += new EventHandler(SkinViewTick);

                        skinViewPlayMenuItem_Click(this, EventArgs.Empty);
                    }
                    else
                    {
                        skinViewPlayMenuItem.Enabled = false;
                        skinViewPauseMenuItem.Enabled = false;
                        skinViewNextMenuItem.Enabled = false;
                        skinViewPreviousMenuItem.Enabled = false;

                        skinViewTimer.Stop();
                        skinViewTimer = null;
                    }

                    skinViewActiveMenuItem.Checked = skinViewMode;
                }
            }
        }

        /// <summary>
        /// Wraps instead of leaving the range: Previous from Forward lands on DisplayAll, and Next
        /// from DisplayAll lands on Forward, so stepping never selects Background.
        /// </summary>
        public Layer SkinViewLayer
        {
            get
            {
                return skinViewLayer;
            }
            set
            {
                skinViewLayer = value;

                if (skinViewLayer > Layer.Last)
                    skinViewLayer = Layer.Forward;
                else if (skinViewLayer < Layer.First)
                    skinViewLayer = Layer.DisplayAll;
            }
        }

		/// <summary>
		/// Builds a new table under skinLoading and swaps it in only after the whole skin loads, so
		/// a failure before the swap keeps the previous images, region and size. If the XML cannot
		/// be read it retries once with the first directory under skins in the startup path; an
		/// empty list makes that lookup throw and the load fail. On success the skin name is saved
		/// to Options.
		/// </summary>
		public void LoadSkin(String path, String skinName, String fileName)
		{
			SkinXMLPath = path + skinName + "/";

			ImageInfoHash loadLayers = null;
			
			try
			{
				skinLoading.WaitOne();

				Region saveRegion = null;
			
				try
				{
					loadLayers= new ImageInfoHash();

					XmlDocument document = new XmlDocument();

					try
					{
						document.Load(SkinXMLPath + fileName);
					}
					catch(Exception x)
					{
						ErrorLog.WriteLine(x, "Failed load skin " + skinName);
						skinName = getDirectoryNames("skins")[0];
						ErrorLog.WriteLine ("Trying to load skin " + skinName);
						SkinXMLPath = path + skinName + "/";
						document.Load(SkinXMLPath + fileName);
					}
			
					// Without a Skin root only the Background check below runs, which then ends
					// the load.
					XmlNode rootNode = document.SelectSingleNode("Skin");

					if(null != rootNode)
					{
						String backgroundFileName = null;

						XmlNode child = rootNode.SelectSingleNode(Layer.Background.ToString());
						Bitmap image = LoadBitmap(SkinXMLPath, child, ref backgroundFileName);

						// Kept so the catch can restore the old shape if anything after
						// CreateRegion fails.
						saveRegion = Region;

						Region = CreateRegion(image, child);
		
						loadLayers[Layer.Background] = new ImageInfo(image);
						
						// Each Image loads one bitmap that all its Element children share; each
						// Element becomes its own ImageInfo keyed by Name, with optional Source
						// and Target text passed to SetSource and SetTarget. A later Element with
						// the same Name replaces an earlier one.
						foreach(XmlNode imageNode in rootNode.SelectNodes("Image"))
						{
							image = LoadBitmap(SkinXMLPath, imageNode, ref backgroundFileName);
			
							bool hasTransparentColor = false;
							System.Drawing.Color transparentColor = System.Drawing.Color.Black;

							try
							{
								child = imageNode.SelectSingleNode("TransparentColor");

								if(null != child)
								{
									String transparentColorString = child.InnerText.ToLower();

									if(transparentColorString.StartsWith("0x"))
										transparentColorString = transparentColorString.Remove(0,2);

									int transparent = int.Parse(transparentColorString, System.Globalization.NumberStyles.AllowHexSpecifier);
									transparentColor = System.Drawing.Color.FromArgb(transparent);

									hasTransparentColor = true;
								}
							}
							catch (System.Exception)
							{
								DisplayLog("Failed to load the transparent color for this image:\n\n" + imageNode.InnerXml);
								// A bad transparent color skips the whole Image with all its
								// Elements.
								continue;
							}

							XmlNodeList imageNodeList = imageNode.SelectNodes("Element");
				
							foreach(XmlNode element in imageNodeList)
							{
								Layer id = Layer.None;

								try
								{
                                    String enumString = element.Attributes.GetNamedItem("Name").Value;
									id = (Layer) Enum.Parse(typeof(Layer), enumString, true);
								}
								catch(Exception)
								{
									DisplayLog("A Name was not specified for this image, or it is invalid:\n\n" + imageNode.InnerXml);
									// Only this Element is skipped; the rest of the Image still
									// loads.
									continue;
								}

								ImageInfo layer = new ImageInfo(image);

								if(hasTransparentColor)
									layer.TransparentColor = transparentColor;

								child = element.SelectSingleNode("Source");

								if(null != child)
									layer.SetSource(child.InnerText);

								child = element.SelectSingleNode("Target");

								if(null != child)
									layer.SetTarget(child.InnerText);

								loadLayers[id] = layer;
							}
						}
					}

					// After this report the Width read below throws on the null entry, sending
					// control to the catch so the old skin stays.
					if(loadLayers[Layer.Background] == null)
						DisplayLog("Unable to find a Background image");

					// Targets are scaled only now, after CreateRegion has set the multipliers for
					// this skin.
					foreach(ImageInfo layer in loadLayers.Values)
					{
						if(null != layer)
							layer.ScaleTarget(widthMultiplier,heightMultiplier);
					}

					Width = loadLayers[Layer.Background].TargetRectangle.Width;
					Height = loadLayers[Layer.Background].TargetRectangle.Height;

					// Old images are disposed only once the new table is complete.
					if(null != layers)
						layers.Clear();

					layers = loadLayers;
					// Clearing the local hands ownership to layers, so the finally block does not
					// dispose the images now in use.
					loadLayers = null;//keep from getting disposed below

					Options.Instance.Skin = skinName;
					Options.Instance.Save();

					Refresh();
				}
				catch(Exception)
				{
					DisplayLog("Unable to load this skin");

					if(null != saveRegion)
						Region = saveRegion;
				}
			}
			finally
			{
				if(null != loadLayers)
					loadLayers.Clear();

				// The mutex is released on every path, success or failure, after a full
				// collection.
				GC.Collect();
				skinLoading.ReleaseMutex();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
				if (components != null)
					components.Dispose();

			base.Dispose( disposing );
		}

		/// <summary>
		/// Composes the display in an off-screen bitmap and copies it to the form in one DrawImage,
		/// replacing normal background painting. Draw order sets stacking: background, remembered
		/// layer, character or its separate bits, dot, connected, the three directions, the four
		/// bands, then strength.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pea)
		{
			Graphics parentGraphics = pea.Graphics;

			parentGraphics.PageUnit = GraphicsUnit.Pixel;

            Graphics graphics;
            // The buffer takes the background image's size, which LoadSkin also gives the form.
            Bitmap offScreen = new Bitmap(Background.Width, Background.Height);
            graphics = Graphics.FromImage(offScreen);

            if (layers[Layer.Background] != null)
                layers[Layer.Background].DrawImage(graphics);

			if(!SkinViewMode)
			{
                Layer digit = DisplayCharacter;
                // With alwaysShowMode the last All, Logic or AdvancedLogic layer stays drawn under
                // whatever the character bits now show.
                if (alwaysShowMode && lastLitLayer != Layer.None && digit != lastLitLayer && layers[lastLitLayer] != null)
                {
                    layers[lastLitLayer].DrawImage(graphics);
                }
                if (digit != Layer.DisplayNone)
                {
                    // With accumulateCount Count9 and a digit of Count3, Count1, Count2 and Count3
                    // are drawn; characters above accumulateCount, and all of them when it is
                    // DisplayNone, draw only their own layer.
                    if (digit <= accumulateCount)
                    {
                        for (int i = 0; i <= ((int)digit - (int)Layer.Count1); i++)
                        {
                            if (layers[Layer.Count1 + i] != null)
                                layers[Layer.Count1 + i].DrawImage(graphics);
                        }
                    }
                    else
                    {
                        if (layers[digit] != null)
                            layers[digit].DrawImage(graphics);
                    }
                }
                else
                {
                    // No whole character matched, so each of the seven character bits draws its
                    // own iChar layer.
                    for (int i = 0; i < 7; i++)
                    {
                        if ( DisplayLedLit(i) && layers[Layer.iChar1 + i] != null)
                            layers[Layer.iChar1 + i].DrawImage(graphics);
                    }
                }
                if (DotLit && layers[Layer.Dot] != null)
                    layers[Layer.Dot].DrawImage(graphics);

                if (isConnected && layers[Layer.Connected] != null)
                    layers[Layer.Connected].DrawImage(graphics);

                if (ForwardLit && layers[Layer.Forward] != null)
                    layers[Layer.Forward].DrawImage(graphics);

                if (SidesLit && layers[Layer.Sides] != null)
                    layers[Layer.Sides].DrawImage(graphics);

                if (RearLit && layers[Layer.Rear] != null)
                    layers[Layer.Rear].DrawImage(graphics);

                if (LaserLit && layers[Layer.Laser] != null)
                    layers[Layer.Laser].DrawImage(graphics);

                if (KaLit && layers[Layer.Ka] != null)
                    layers[Layer.Ka].DrawImage(graphics);


                if (KLit && layers[Layer.K] != null)
                    layers[Layer.K].DrawImage(graphics);

                if (XLit && layers[Layer.X] != null)
                    layers[Layer.X].DrawImage(graphics);

                if (isSignalStrengthMeter)
                {
                    if (accumulateStrength)
                    {
                        // Draws Strength0 up to one below the current level, so Strength3 draws
                        // Strength0, Strength1 and Strength2.
                        for (int i = 0; i < (((int)this.SignalStrength) - ((int)Layer.Strength0)); i++)
                        {
                            if (layers[Layer.Strength0 + i] != null)
                                layers[Layer.Strength0 + i].DrawImage(graphics);
                        }
                    }
                    else
                    {
                        if (layers[this.SignalStrength] != null)
                            layers[this.SignalStrength].DrawImage(graphics);
                    }
                }
                else
                {
                    for (int i = 0; i < 8; i++)
                    {
                        if (isSignalLedLit(i) && layers[Layer.iStrength1 + i] != null)
                            layers[Layer.iStrength1 + i].DrawImage(graphics);
                    }
                }
			}
			else
			{
				// If the skin has no image for the selected layer, as for DisplayAll, every
				// defined layer from Forward to Last is drawn.
				if(layers[SkinViewLayer] != null)
					layers[SkinViewLayer].DrawImage(graphics);
				else
				{
					for(Layer i = Layer.Forward; i <= Layer.Last; i++)
					{
						if(layers[i] != null)
							layers[i].DrawImage(graphics);
					}
				}
			}

            parentGraphics.DrawImage(offScreen, 0, 0);
            offScreen.Dispose();
            graphics.Dispose();
		} 

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Display));
            this.contextMenu = new System.Windows.Forms.ContextMenu();
            this.showMenuItem = new System.Windows.Forms.MenuItem();
            this.skinMenuItem = new System.Windows.Forms.MenuItem();
            this.reloadSkinMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewModeMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewActiveMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewPlayMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewPauseMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewNextMenuItem = new System.Windows.Forms.MenuItem();
            this.skinViewPreviousMenuItem = new System.Windows.Forms.MenuItem();
            this.skinBuilderMenuItem = new System.Windows.Forms.MenuItem();
            this.optionsFormMenuItem = new System.Windows.Forms.MenuItem();
            this.separatorItem1 = new System.Windows.Forms.MenuItem();
            this.playbackLogItem = new System.Windows.Forms.MenuItem();
            this.separatorItem2 = new System.Windows.Forms.MenuItem();
            this.restartMenuItem = new System.Windows.Forms.MenuItem();
            this.exitMenuItem = new System.Windows.Forms.MenuItem();
            // 
            // contextMenu
            // 
            this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.showMenuItem,
            this.skinMenuItem,
            this.optionsFormMenuItem,
            this.separatorItem1,
            this.playbackLogItem,
            this.separatorItem2,
            this.restartMenuItem,
            this.exitMenuItem});
            this.contextMenu.Popup += new System.EventHandler(this.contextMenuPopup);
            // 
            // showMenuItem
            // 
            this.showMenuItem.Index = 0;
            this.showMenuItem.Text = "Show";
            this.showMenuItem.Click += new System.EventHandler(this.DefaultMenuHandler);
            // 
            // skinMenuItem
            // 
            this.skinMenuItem.Index = 1;
            this.skinMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.reloadSkinMenuItem,
            this.skinViewModeMenuItem,
            this.skinBuilderMenuItem});
            this.skinMenuItem.Text = "Skin";
            // 
            // reloadSkinMenuItem
            // 
            this.reloadSkinMenuItem.Index = 0;
            this.reloadSkinMenuItem.Text = "Reload Skin";
            this.reloadSkinMenuItem.Click += new System.EventHandler(this.reloadSkinMenuItem_Click);
            // 
            // skinViewModeMenuItem
            // 
            this.skinViewModeMenuItem.Index = 1;
            this.skinViewModeMenuItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.skinViewActiveMenuItem,
            this.skinViewPlayMenuItem,
            this.skinViewPauseMenuItem,
            this.skinViewNextMenuItem,
            this.skinViewPreviousMenuItem});
            this.skinViewModeMenuItem.Text = "Skin View Mode";
            this.skinViewModeMenuItem.Select += new System.EventHandler(this.skinViewModeMenuItem_Select);
            // 
            // skinViewActiveMenuItem
            // 
            this.skinViewActiveMenuItem.Index = 0;
            this.skinViewActiveMenuItem.Text = "Active";
            this.skinViewActiveMenuItem.Click += new System.EventHandler(this.skinViewActiveMenuItem_Click);
            // 
            // skinViewPlayMenuItem
            // 
            this.skinViewPlayMenuItem.Index = 1;
            this.skinViewPlayMenuItem.Text = "Play";
            this.skinViewPlayMenuItem.Click += new System.EventHandler(this.skinViewPlayMenuItem_Click);
            // 
            // skinViewPauseMenuItem
            // 
            this.skinViewPauseMenuItem.Index = 2;
            this.skinViewPauseMenuItem.Text = "Pause";
            this.skinViewPauseMenuItem.Click += new System.EventHandler(this.skinViewPauseMenuItem_Click);
            // 
            // skinViewNextMenuItem
            // 
            this.skinViewNextMenuItem.Index = 3;
            this.skinViewNextMenuItem.Text = "Next";
            this.skinViewNextMenuItem.Click += new System.EventHandler(this.skinViewNextMenuItem_Click);
            // 
            // skinViewPreviousMenuItem
            // 
            this.skinViewPreviousMenuItem.Index = 4;
            this.skinViewPreviousMenuItem.Text = "Previous";
            this.skinViewPreviousMenuItem.Click += new System.EventHandler(this.skinViewPreviousMenuItem_Click);
            // 
            // skinBuilderMenuItem
            // 
            this.skinBuilderMenuItem.Enabled = false;
            this.skinBuilderMenuItem.Index = 2;
            this.skinBuilderMenuItem.Text = "Skin Builder";
            this.skinBuilderMenuItem.Click += new System.EventHandler(this.skinBuilderMenuItem_Click);
            // 
            // optionsFormMenuItem
            // 
            this.optionsFormMenuItem.Index = 2;
            this.optionsFormMenuItem.Text = "Options";
            this.optionsFormMenuItem.Click += new System.EventHandler(this.DefaultMenuHandler);
            // 
            // separatorItem1
            // 
            this.separatorItem1.Index = 3;
            this.separatorItem1.Text = "-";
            // 
            // playbackLogItem
            // 
            this.playbackLogItem.Index = 4;
            this.playbackLogItem.Text = "Playback Log...";
            this.playbackLogItem.Click += new System.EventHandler(this.playbackLogItem_Click);
            // 
            // separatorItem2
            // 
            this.separatorItem2.Index = 5;
            this.separatorItem2.Text = "-";
            // 
            // restartMenuItem
            // 
            this.restartMenuItem.Index = 6;
            this.restartMenuItem.Text = "Restart";
            this.restartMenuItem.Click += new System.EventHandler(this.DefaultMenuHandler);
            // 
            // exitMenuItem
            // 
            this.exitMenuItem.Index = 7;
            this.exitMenuItem.Text = "Exit";
            this.exitMenuItem.Click += new System.EventHandler(this.DefaultMenuHandler);
            // 
            // Display
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(115, -19);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Display";
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Display_MouseDown);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.DisplayClosing);
            this.DoubleClick += new System.EventHandler(showContextMenu);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Display_MouseUp);
        }

		/// <summary>
		/// Clears displayRunning so the collector, sound and OnDisplay loops end, stops sound,
		/// records whether Main should relaunch, saves options and hides the tray icon through
		/// DisplayClosing, then closes the form, which ends Application.Run.
		/// </summary>
		private void shutDown(bool restart)
		{
			displayRunning = false;

			SoundManager.Instance.Shutdown();

			Display.restart = restart;
			DisplayClosing(null, null);
			this.Close();
		}
		/// <summary>
		/// A caller on another thread waits here while a skin load is in progress.
		/// </summary>
		public ImageInfo Background
		{
			get
			{
				ImageInfo background = null;

				try
				{
					skinLoading.WaitOne();
					background = layers[Layer.Background];
				}
				finally
				{
					skinLoading.ReleaseMutex();
				}

				return background;
			}
		}
		public void InitializeSound()
		{
			Sound.Initialize(this);
		}

		/// <summary>
		/// Reloads the skin when Options.NeedRefresh reports a change, then drops the form so the
		/// next Options click creates a new one.
		/// </summary>
		private void OptionsFormClosed(object sender, EventArgs evt)
		{
			if(Options.Instance.NeedRefresh())
				reloadSkinMenuItem_Click(null, null);

			optionsForm = null;
		}

		/// <summary>
		/// Dispatches on the clicked item's Text, so a caption change must be mirrored here. Errors
		/// from any action are shown in a message box instead of ending the program.
		/// </summary>
		private void DefaultMenuHandler(object sender, System.EventArgs e)
		{
			try
			{
				switch(((MenuItem) sender).Text)
				{
					case "Exit" :
					{
						shutDown(false);
						break;
					}
					case "Restart" :
					{
						shutDown(true);
						break;
					}
					case "Reload Skin" :
					{
						LoadSkin(DefaultSkinDirectory, Options.Instance.Skin, SkinXMLName);
						break;
					}
					case "Options" :
					{
                        // Only one options form exists at a time; a second click brings it
                        // forward. Popup(true) forces the display up so changes can be seen while
                        // editing.
                        if (optionsForm == null)
                        {
                            optionsForm = new OptionsForm();
                            optionsForm.Closed += new EventHandler(OptionsFormClosed);
                        }
                        else
                        {
                            optionsForm.Activate();
                        }

                        optionsForm.TopMost = true;
                        optionsForm.OptionsObject = Options.Instance;

                        Popup(true);
                        optionsForm.Show();
						break;
					}
					case "Show" :
					{
                        // Programming mode counts as an alert in VisibleAlert and OnTimer, keeping
                        // the form up until toggled off.
                        inProgrammingMode = !inProgrammingMode;
                        showMenuItem.Checked = inProgrammingMode;
                        if (inProgrammingMode)
						    Popup(true);
						break;
					}
				}
			}
			catch(Exception x)
			{
				MessageBox.Show(x.Message, "Error");
			}
		}

		private void DisplayClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Options.Instance.Save();

			notifyIcon.Visible = false;
		}

		/// <summary>
		/// Computes where the pop-up starts and ends from Options.Anchor against the working area,
		/// plus the per-step offset. Size never changes, so width and height steps are zero. With
		/// useCurrent the steps keep the nominal start but start becomes the form's present bounds,
		/// so a hide reversed midway resumes from where the form is.
		/// </summary>
		private void calculateRectangles(ref Rectangle start, ref Rectangle finish, bool useCurrent)
		{
			start.Width = Background.Width;
			start.Height = Background.Height;
			finish.Height = Background.Height;
			finish.Width = Background.Width;

			workAreaRectangle = Screen.GetWorkingArea(workAreaRectangle);
				
			//y
			if((Options.Instance.Anchor & AnchorStyles.Bottom) != 0)
			{	
				// Top and bottom together: with exactly one side anchor the form sits vertically
				// centred; otherwise it rises from the bottom edge to the centre.
				if((Options.Instance.Anchor & AnchorStyles.Top) != 0)
				{
					if(((Options.Instance.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Left)
                        || ((Options.Instance.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right))
					{
						start.Y = (workAreaRectangle.Bottom - workAreaRectangle.Top - Background.Height) / 2;
						finish.Y = start.Y;
					}
					else
					{
						start.Y = workAreaRectangle.Bottom;
						finish.Y = (workAreaRectangle.Bottom - workAreaRectangle.Top - Background.Height) / 2;
					}
				}
				else
				{
					// Bottom only: for a working-area bottom of 1040 and a 100-pixel form, start Y
					// is 1040 and finish Y 940.
					start.Y = workAreaRectangle.Bottom;
					finish.Y = workAreaRectangle.Bottom - Background.Height;
				}
			}
			else
			{
				if((Options.Instance.Anchor & AnchorStyles.Top) != 0)
				{
					start.Y = workAreaRectangle.Top - Background.Height;
					finish.Y = workAreaRectangle.Top;
				}
				else if(((Options.Instance.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Left)
                    || ((Options.Instance.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == AnchorStyles.Right))
				{
					start.Y = (workAreaRectangle.Bottom - workAreaRectangle.Top - Background.Height) / 2;
					finish.Y = start.Y;
				}
				else
				{
					start.Y = workAreaRectangle.Bottom;
					finish.Y = (workAreaRectangle.Bottom - workAreaRectangle.Top - Background.Height) / 2;
				}
			}

			//x
			if((Options.Instance.Anchor & AnchorStyles.Right) != 0)
			{
				// Left and right together centre the form horizontally with no horizontal motion.
				if((Options.Instance.Anchor & AnchorStyles.Left) != 0)
				{
					start.X = (workAreaRectangle.Right - workAreaRectangle.Left - Background.Width) / 2;
					finish.X = start.X;
				}
				else
				{
					// With exactly one of top or bottom anchored, the form starts at its final X
					// and slides only vertically; otherwise it enters from beyond the right edge.
					if(((Options.Instance.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Top)
                        || ((Options.Instance.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Bottom))
						start.X = workAreaRectangle.Right - Background.Width;
					else
						start.X = workAreaRectangle.Right;

					finish.X = workAreaRectangle.Right - Background.Width;
				}
			}
			else if((Options.Instance.Anchor & AnchorStyles.Left) != 0)
			{
				if(((Options.Instance.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Top)
                    || ((Options.Instance.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == AnchorStyles.Bottom))
					start.X = workAreaRectangle.Left;
				else
					start.X = workAreaRectangle.Left - Background.Width;

				finish.X = workAreaRectangle.Left;
			}
			else
			{
				start.X = (workAreaRectangle.Right - workAreaRectangle.Left - Background.Width) / 2;
				finish.X = start.X;
			}

			// Integer steps over Options.PopupEvents, which must be non-zero; with 10 events the
			// example above gives a Y step of -10, and a distance of 105 would give 10, leaving
			// IncrementBounds to snap the rest.
			incrementRectangle.X = (finish.X - start.X) / Options.Instance.PopupEvents;
			incrementRectangle.Y = (finish.Y - start.Y) / Options.Instance.PopupEvents;
			incrementRectangle.Width = (finish.Width - start.Width) / Options.Instance.PopupEvents;
			incrementRectangle.Height = (finish.Height - start.Height) / Options.Instance.PopupEvents;

			if(useCurrent)
			{
				start.X = Left;
				start.Y = Top;
				start.Width = Width;
				start.Height = Height;
			}
		}

        public void Popup()
        {
            Popup(false);
        }

        /// <summary>
        /// True when a lit band is one chosen in Options.ShowOnAlertMask; skin view or programming
        /// mode set every bit, so any non-empty option mask passes. With only K lit and a mask
        /// holding only X the result is false.
        /// </summary>
        public Boolean VisibleAlert
        {
            get
            {
                int visibleAlertMask = 0;

                if (XLit)
                    visibleAlertMask |= (int)AlertFlag.X;
                if (KLit)
                    visibleAlertMask |= (int)AlertFlag.K;
                if (KaLit)
                    visibleAlertMask |= (int)AlertFlag.Ka;
                if (LaserLit)
                    visibleAlertMask |= (int)AlertFlag.Laser;

                if(skinViewMode || inProgrammingMode)
                    visibleAlertMask = -1;

                return (visibleAlertMask & Options.Instance.ShowOnAlertMask) != 0;
            }
        }

		State DisplayState
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

		/// <summary>
		/// Hidden starts a show only for a visible alert or when forced: it places the form at the
		/// start rectangle, takes the first step, shows it without activation and sets the first
		/// step deadline. Visible restarts the visible time, so new alerts extend the stay; Hiding
		/// turns back into Showing from the form's current position.
		/// </summary>
		public void Popup(Boolean force)
		{
            switch (DisplayState)
            {
                default:
                    return;
                case State.Hidden:
                    if (VisibleAlert == false && (force == false))
                        return;

			        DisplayState = State.Showing;
	
			        calculateRectangles(ref startRectangle, ref finishRectangle, false);

			        SetBounds(startRectangle.X, startRectangle.Y, startRectangle.Width, startRectangle.Height);	
			        IncrementBounds();
				
			        ShowWindow(this.Handle,4);	
					
			        Refresh();
					
			        Interval = UpdateTime;
                    break;
                case State.Showing:
                    Refresh();
                    break;
                case State.Visible:
                    Interval = Options.Instance.VisibleTime;
                    Refresh();
                    break;
                case State.Hiding:
                    DisplayState = State.Showing;

					calculateRectangles(ref startRectangle, ref finishRectangle, true);

                    Interval = UpdateTime;
                    ShowWindow(this.Handle, 4);
                    break;
            }
		}

		/// <summary>
		/// Setting Hidden first lets the next Popup start a fresh show; when already hidden nothing
		/// happens.
		/// </summary>
		public new void Hide()
		{
			if(DisplayState != State.Hidden)
			{
				DisplayState = State.Hidden;
				base.Hide();
			}
		}
			
		Rectangle startRectangle = new Rectangle();
		Rectangle finishRectangle = new Rectangle();
		Rectangle incrementRectangle = new Rectangle();
		/// <summary>
		/// Counts the steps IncrementBounds has taken in the current animation.
		/// </summary>
		int popupEvents = 0;
		bool fullPop = false;
		/// <summary>
		/// Moves one step toward finishRectangle and returns true, or snaps to it, resets the count
		/// and returns false. The snap needs both a step passing the finish on some axis and at
		/// least PopupEvents steps taken. With start Y 1040, finish 940 and step -10, ten steps
		/// reach 940; the next call sees 930 below 940 with ten steps done, snaps and returns
		/// false.
		/// </summary>
		public bool IncrementBounds()
		{
			if (
				fullPop
				||
				(
				(incrementRectangle.X < 0 && (Left + incrementRectangle.X) < finishRectangle.X) 
				||
				(incrementRectangle.X > 0 && (Left + incrementRectangle.X) > finishRectangle.X) 
				||
				(incrementRectangle.Y < 0 && (Top + incrementRectangle.Y) < finishRectangle.Y) 
				||
				(incrementRectangle.Y > 0 && (Top + incrementRectangle.Y) > finishRectangle.Y) 
				||
				(incrementRectangle.Width < 0 && (Width + incrementRectangle.Width) < finishRectangle.Width) 
				||
				(incrementRectangle.Width > 0 && (Width + incrementRectangle.Width) > finishRectangle.Width) 
				||
				(incrementRectangle.Height < 0 && (Height + incrementRectangle.Width) < finishRectangle.Height) 
				||
				(incrementRectangle.Height > 0 && (Height + incrementRectangle.Height) > finishRectangle.Height) 
				)				
				)			
			{
				if(fullPop || (popupEvents >= Options.Instance.PopupEvents))
				{
					popupEvents = 0;
					fullPop = false;

					SetBounds(finishRectangle.X, finishRectangle.Y, finishRectangle.Width, finishRectangle.Height);
					return false;
				}
			}

			popupEvents++;

			SetBounds(Left + incrementRectangle.X, Top + incrementRectangle.Y, Width + incrementRectangle.Width, Height + incrementRectangle.Height);

			return true;
		}

        

        private bool displayRunning = false;

        /// <summary>
        /// Each WaitReadV1 result is queued as a boxed uint; with more than five waiting it sleeps
        /// 33 ms so the consumer can catch up. An exception is logged and ends the thread. The
        /// first read runs before displayRunning is checked.
        /// </summary>
        private void collect()
        {
            try
            {
                collectorQueue.Enqueue(WaitReadV1(1000, 1000));
                while (displayRunning)
                {

                    collectorQueue.Enqueue(WaitReadV1(1000, 1000));
                    if(collectorQueue.Count > 5)
                        Thread.Sleep(33);

                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e);
            }
        }
        /// <summary>
        /// time is in 0.1 s units: 100 ns ticks divided by 1,000,000, kept positive in an int.
        /// Volume is the strength level over 8, so Strength4 gives 0.5.
        /// </summary>
        private void updateSound()
        {
            try
            {
                SoundManager manager = SoundManager.Instance;
                while (displayRunning)
                {
                    int time = (int)(DateTime.Now.Ticks / 1000000 % int.MaxValue);
                    manager.SetAlertActive(Alert.Laser, time, LaserLit);
                    manager.SetAlertActive(Alert.Ka, time, KaLit);
                    manager.SetAlertActive(Alert.K, time, KLit);

                    manager.SetAlertActive(Alert.X, time, XLit);
                    // Volume follows strength only in meter mode; otherwise the last volume set
                    // stays in effect.
                    if (isSignalStrengthMeter)
                    {
                        int index = ((int)this.SignalStrength) - ((int)Layer.Strength0);
                        manager.UpdateVolumes((float)index / 8, Muted);
                    }

                    Thread.Sleep(5);
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e);
            }



        }

        private bool ValidBlock()
        {
            return true;
        }

        /// <summary>
        /// Starts the collector and sound threads, forces the first pop-up, then each pass runs
        /// OnTimer, updates the tray icon and text, and takes at most one queued block. Invoke
        /// waits for the UI thread, so a pass ends only after OnTimer has run. Exceptions are
        /// logged and end the loop.
        /// </summary>
        protected void OnDisplay()
        {
            try
            {
                collectorThread = new Thread(collect);
                collectorThread.Start();
                Thread updateSound = new Thread(this.updateSound);
                updateSound.Start();

                Invoke(new Action<bool>(Popup), true);
                while (displayRunning)
                {
                    Invoke(new TimerCallback(OnTimer), new object[] { null });
                    // Exit may have closed the window while OnTimer waited for it.
                    if (!displayRunning)
                        break;
                    if (isConnected)
                    {
                        notifyIcon.Icon = Icon;
                        notifyIcon.Text = "VirtualV1 Active";
                    }
                    else
                    {
                        if (disabledIcon != null)
                        {
                            notifyIcon.Icon = disabledIcon;
                        }
                        if (usbConnected)
                        {
                            notifyIcon.Text = "V1 is not connected";
                        }
                        else
                        {
                            notifyIcon.Text = "Device is not connected";
                        }
                    }
                    if (collectorQueue.Count > 0)
                    {

                        uint block = (uint)collectorQueue.Dequeue();



                        // Identical consecutive blocks are dropped, so only changes are logged and
                        // raise Popup.
                        if (currentBlock != block)
                        {
                            uint lastBlock = currentBlock;

                            currentBlock = block;

                            bool validBlock = ValidBlock();

                            // An accepted block is logged, a rejected one only when LogFiltered is
                            // set; a rejected block is then replaced by the previous value.
                            if (validBlock || Options.Instance.LogFiltered)
                                WriteAlertLog(block, !validBlock);

                            if (validBlock)
                                Invoke(new MethodInvoker(Popup));
                            else
                                currentBlock = lastBlock;
                        }

                    }
                    else
                    {
                        // Yields for 1 ms while the queue is empty.
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e)
            {
                ErrorLog.WriteLine(e);
            }
        }

		/// <summary>
		/// Reading returns the milliseconds left before the deadline, negative once it has passed,
		/// since ticks are 100 ns. Setting 10 at time t means a read at t plus 4 ms returns about
		/// 6.
		/// </summary>
		private long Interval
		{
			get
			{
				return (interval - DateTime.Now).Ticks /10000;
			}
			set
			{
				interval = DateTime.Now + TimeSpan.FromMilliseconds(value);
			}
		}


		/// <summary>
		/// Acts only once the Interval deadline has passed. Showing steps inward and, when done,
		/// turns Visible for Options.VisibleTime; Visible hides only with programming mode off, no
		/// alert and a zero mute count, otherwise waits another VisibleTime; Hiding steps outward
		/// and hides when finished.
		/// </summary>
		protected void OnTimer(Object obj)
		{
			if(Interval < 0)
			{
				switch(DisplayState)
				{
					case State.Showing :
					{
						if(!IncrementBounds())
						{
							Height = Background.Height;

							DisplayState = State.Visible;
								Interval = Options.Instance.VisibleTime;
						}

						break;
					}
					case State.Visible :
					{
						if(!inProgrammingMode & !VisibleAlert & (muted == 0))
						{
						    DisplayState = State.Hiding;

						    // Swapped arguments make finishRectangle the off-screen position; the
						    // computed steps then point inward, so they are negated to move
						    // outward.
						    calculateRectangles(ref finishRectangle, ref startRectangle, false);

						    incrementRectangle.X *= -1;
						    incrementRectangle.Y *= -1;
						    incrementRectangle.Width *= -1;
						    incrementRectangle.Height *= -1;

						    Interval = UpdateTime;
						}
						else
                        {
                            Interval = Options.Instance.VisibleTime;
                        }
						break;
					}
					case State.Hiding :
					{
						if(!IncrementBounds())
							Hide();

						break;
					}
				}
			}
		}

		public int MouseOverPopupXXX
		{
			get
			{
				return mouseOverPopup;
			}
			set
			{
				mouseOverPopup = value;

				if(mouseOverPopup > 2)
					mouseOverPopup = 2;

				if(mouseOverPopup < 0)
					mouseOverPopup = 0;
			}
		}
        /// <summary>
        /// These empty overrides skip the base calls, so the form's MouseEnter and MouseLeave
        /// events are not raised.
        /// </summary>
        protected override void OnMouseEnter(EventArgs ea)
        {
        }
        protected override void OnMouseLeave(EventArgs ea)
        {
        }

        /// <summary>
        /// Refreshes the check marks each time the menu opens, asking the native library whether
        /// log playback is running.
        /// </summary>
        private void contextMenuPopup(object sender, System.EventArgs e)
        {
            showMenuItem.Checked = inProgrammingMode;
            playbackLogItem.Checked = (InPlaybackLogV1() != 0);
        }

		private void skinViewActiveMenuItem_Click(object sender, EventArgs e)
		{
            SkinViewMode = !SkinViewMode;
		}

		private void reloadSkinMenuItem_Click(object sender, EventArgs e)
		{
			LoadSkin(DefaultSkinDirectory, Options.Instance.Skin, SkinXMLName);
		}

		/// <summary>
		/// Play runs the automatic cycle and disables manual stepping; Pause stops it and enables
		/// Next and Previous.
		/// </summary>
		private void skinViewPlayMenuItem_Click(object sender, EventArgs e)
		{
			skinViewTimer.Start();
			skinViewPlayMenuItem.Enabled = false;
			skinViewPauseMenuItem.Enabled = true;
			skinViewNextMenuItem.Enabled = false;
			skinViewPreviousMenuItem.Enabled = false;
		}

		private void skinViewPauseMenuItem_Click(object sender, EventArgs e)
		{
			skinViewTimer.Stop();
			skinViewPlayMenuItem.Enabled = true;
			skinViewPauseMenuItem.Enabled = false;
			skinViewNextMenuItem.Enabled = true;
			skinViewPreviousMenuItem.Enabled = true;
		}

		private void skinViewNextMenuItem_Click(object sender, EventArgs e)
		{
			SkinViewLayer++;
		}

		private void skinViewPreviousMenuItem_Click(object sender, EventArgs e)
		{
            SkinViewLayer--;
		}

        /// <summary>
        /// The search path ends in '/', so cutting after the last '/' leaves the directory name;
        /// .../skins/V1 becomes V1. On failure it logs and returns an empty array.
        /// </summary>
        public static String[] getDirectoryNames(String dir)
        {
            String[] skinDirList = null;

            try
            {
                skinDirList = Directory.GetDirectories(Application.StartupPath + "/" + dir + "/");
                for (int i = 0; i < skinDirList.Length; i++)
                {
                    skinDirList[i] = skinDirList[i].Substring(skinDirList[i].LastIndexOf('/') + 1);
                }
            }
            catch (System.Exception e)
            {
				ErrorLog.WriteLine(e, "getDirectoryNames Failed");
                skinDirList = new String[0];
            }

            return skinDirList;
        }
        private void LoadSkinItemSelected(object sender, EventArgs e)
        {
            MenuItem item = sender as MenuItem;

            if (item != null)
            {
                LoadSkin(DefaultSkinDirectory, item.Text, SkinXMLName);
            }
        }

		/// <summary>
		/// Runs whenever the submenu is highlighted; Active stays enabled so the mode can be
		/// switched on.
		/// </summary>
		private void skinViewModeMenuItem_Select(object sender, EventArgs e)
		{
			foreach(MenuItem item in skinViewModeMenuItem.MenuItems)
			{
				item.Enabled = SkinViewMode;
			}

			skinViewActiveMenuItem.Enabled = true;
		}

		/// <summary>
		/// muted counts pending mute steps; each release lowers it by one and passes the new count
		/// to MuteV1. A non-zero count also stops OnTimer from hiding the form.
		/// </summary>
		private void Display_MouseUp(object sender, MouseEventArgs e)
		{
            if (muted > 0)
            {
                --muted;
                MuteV1(muted);
            }
		}

		private void notifyIcon_MouseUp(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
				this.Display_MouseUp(sender, e);
		}

		private void notifyIcon_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
				this.Display_MouseDown(sender, e);
		}

		/// <summary>
		/// Parses 0 and 1 most significant bit first, shifting after every character but the last;
		/// "101" gives 1, shifted to 2, shifted to 4, then 5. It needs at least one character,
		/// other characters count as 0, and beyond 32 characters the leading ones shift out.
		/// </summary>
		public static UInt32 intFromBitString(String bitString)
		{
			UInt32 value = 0;
	
			int i;
			for(i = 0; i < bitString.Length - 1; i++)
			{
				if(bitString[i] == '1')
					value++;

				value <<= 1;
			}
				
			if(bitString[i] == '1')
				value++;

			return value;
		}

		/// <summary>
		/// Builds 32 characters from bit 31 down, the inverse of intFromBitString for 32-character
		/// input.
		/// </summary>
		public static String bitStringFromInt(UInt32 bits)
		{
			String value = "";

			for(uint mask = 0x80000000; mask != 0; mask >>= 1)
			{
				if((bits & mask) != 0)
					value += '1';
				else
					value += '0';
			}

			value.PadRight(32, '0');

			return value;
		}

		private void showContextMenu(object sender, EventArgs e)
		{
            contextMenu.Show(this, mouseDownPos);
		}

		private void skinBuilderMenuItem_Click(object sender, System.EventArgs e)
		{
			SkinBuilder builder = new SkinBuilder();

			builder.Show();
		}

		/// <summary>
		/// When no playback runs it asks for an existing file and passes its path as characters
		/// with 1000 as the second argument; cancelling leaves FileName empty and starts nothing.
		/// During playback the item stops it.
		/// </summary>
		private void playbackLogItem_Click(object sender, System.EventArgs e)
		{
			if(InPlaybackLogV1() == 0)
			{
				FileDialog dialog = new OpenFileDialog();
				dialog.CheckFileExists = true;
				dialog.ShowDialog();
	
				if(!String.IsNullOrEmpty(dialog.FileName))
					PlaybackLogV1(dialog.FileName.ToCharArray(), 1000);
			}
			else
			{
				StopLogPlaybackV1();
			}
		}

		/// <summary>
		/// WinForms needs the single-threaded apartment. Main runs the form until it closes,
		/// relaunches the executable when shutDown asked for a restart, logs any exception and
		/// closes the error log before exiting.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			ErrorLog.WriteLine("V1 Virtual display v" + Version.Major + "." + Version.Minor + "." + Version.Revision + " starting");
			
			try
			{
				instance = new Display();
				Application.Run(instance);
				if(restart)
					System.Diagnostics.Process.Start(Application.ExecutablePath);
			}
			catch(System.Exception e)
			{
				ErrorLog.WriteLine(e, "Unrecoverable error");
			}

			ErrorLog.Close();
		}

        int muted = 0;

        Thread collectorThread;
        /// <summary>
        /// Synchronized because collect adds blocks on one thread while OnDisplay removes them on
        /// another.
        /// </summary>
        Queue collectorQueue = Queue.Synchronized(new Queue());

        private DateTime interval = DateTime.Now;

        /// <summary>
        /// Where showContextMenu opens the menu on double-click.
        /// </summary>
        Point mouseDownPos = new Point(0, 0);
    }
}
