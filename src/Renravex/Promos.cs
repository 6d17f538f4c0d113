/*
 * The maker's promotions: Promos fetches the list from the maker's server once at start (the
 * "promos" page beside the licence API, see Updater.Page) and hands it to the UI thread, where
 * Changed tells the sidebar and the services page to redraw. A failure leaves the list empty, so no
 * card is drawn. PromoCard draws one card for both places; ServicesView lays all of them out as a
 * page and opens the one clicked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Renravex
{
    internal class PromoItem
    {
        public string Title = "";
        public string Text = "";
        public string Url = "";
        /// <summary>Also shown on the rotating card of the sidebar.</summary>
        public bool Sidebar;

        public void Open()
        {
            try { Process.Start(new ProcessStartInfo(Url) { UseShellExecute = true }); }
            catch (Exception)
            {
                // No browser to open — put the link on the clipboard so it can be pasted.
                try { Clipboard.SetText(Url); } catch (Exception) { }
            }
        }
    }

    internal static class Promos
    {
        static List<PromoItem> list = new List<PromoItem>();

        public static event Action Changed;

        public static IEnumerable<PromoItem> All { get { return list; } }
        public static IEnumerable<PromoItem> ForSidebar { get { return list.Where(p => p.Sidebar); } }

        public static void Start(Action<Action> post)
        {
            new Thread(delegate()
            {
                List<PromoItem> fresh = new List<PromoItem>();
                try
                {
                    Dictionary<string, object> d = Updater.Json("promos");
                    foreach (object o in (IEnumerable)d["promos"])
                    {
                        Dictionary<string, object> p = o as Dictionary<string, object>;
                        if (p == null) continue;
                        fresh.Add(new PromoItem
                        {
                            Title = Updater.Text(p, "title"), Text = Updater.Text(p, "text"), Url = Updater.Text(p, "url"),
                            Sidebar = p.ContainsKey("sidebar") && p["sidebar"] is bool && (bool)p["sidebar"]
                        });
                    }
                }
                catch (Exception) { return; }
                post(delegate
                {
                    list = fresh;
                    if (Changed != null) Changed();
                });
            }) { IsBackground = true }.Start();
        }
    }

    internal static class PromoCard
    {
        /// <summary>
        /// A rounded card with the title and the wrapped text; big is the services page's size. The
        /// text keeps the caller's clip, so a card sliding out of the sidebar is cut at its edge.
        /// </summary>
        public static void Draw(Graphics g, PromoItem p, Rectangle r, float scale, bool hover, bool big)
        {
            int pad = (int)(14 * scale);
            Theme.FillRound(g, hover ? Theme.Hover : Theme.Raised, r, 12 * scale);
            Theme.Icon(g, "spark", r.X + pad, r.Y + pad, 18 * scale, Theme.Orange);
            using (Font title = Theme.Font(big ? 12f : 9.5f, FontStyle.Bold))
            using (Font text = Theme.Font(big ? 9.5f : 8.5f))
            {
                int titleH = (int)((big ? 30 : 24) * scale);
                Theme.Text(g, p.Title, title, new Rectangle(r.X + pad + (int)(24 * scale), r.Y + pad - (int)(3 * scale),
                    r.Width - 2 * pad - (int)(24 * scale) - (big ? 0 : (int)(48 * scale)), titleH), Theme.Ink,
                    TextFormatFlags.PreserveGraphicsClipping);
                TextRenderer.DrawText(g, p.Text, text,
                    new Rectangle(r.X + pad, r.Y + pad + titleH, r.Width - 2 * pad, r.Height - 2 * pad - titleH),
                    Theme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                               | TextFormatFlags.PreserveGraphicsClipping);
            }
        }
    }

    /// <summary>The services page: every promo as a card; a click opens its link.</summary>
    internal class ServicesView : Painted
    {
        public ServicesView()
        {
            BackColor = Theme.Back;
            Promos.Changed += delegate { Invalidate(); };
        }

        Rectangle Card(int i)
        {
            int w = Px(320), h = Px(170), gap = Px(16);
            int columns = Math.Max(1, (Width - Px(20) + gap) / (w + gap));
            return new Rectangle(Px(20) + (i % columns) * (w + gap), Px(12) + (i / columns) * (h + gap), w, h);
        }

        int At(Point p)
        {
            int n = Promos.All.Count();
            for (int i = 0; i < n; i++) if (Card(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = At(e.Location);
            if (e.Button == MouseButtons.Left && i >= 0) Promos.All.ElementAt(i).Open();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int i = 0;
            foreach (PromoItem p in Promos.All.ToList()) { PromoCard.Draw(e.Graphics, p, Card(i), S, false, true); i++; }
        }
    }
}
