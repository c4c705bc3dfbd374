using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RewizorSerwis.Przewodnik;

/// <summary>
/// Przyciemnienie okna i rama wokół elementu, o którym mowa w aktualnym kroku.
/// <para>
/// <see cref="Adorner"/> nakładany na okno: przyciemnia je poza otworem wokół wskazanego elementu
/// i rysuje wokół otworu ramkę z poświatą.
/// </para>
/// </summary>
internal sealed class Podswietlenie : Adorner
{
    /// <summary>
    /// The hole extends this far past the target on every side. For example, a 100×30 target gets a
    /// 112×42 hole.
    /// </summary>
    private const double Margines = 6;

    // Zamrożony pędzel tworzony raz.
    private static readonly Brush Przyciemnienie = Zamrozony(new SolidColorBrush(Color.FromArgb(0x73, 0x11, 0x17, 0x19)));

    /// <summary>
    /// In the coordinates of the adorned window, because OnRender draws in that element's space.
    /// </summary>
    private Rect? _otwor;
    private bool _przyciemnij;
    private readonly Pen _ramka;
    private readonly Pen _poswiata;

    public Podswietlenie(UIElement okno) : base(okno)
    {
        // Kolor marki z zasobów aplikacji, awaryjnie DeepPink.
        var kolorMarki = System.Windows.Application.Current.TryFindResource("Brush.Marka") as Brush ?? Brushes.DeepPink;
        _ramka = new Pen(kolorMarki, 3);
        _ramka.Freeze();
        // Cloned because a resource brush may be frozen or shared. Its Opacity is changed only on
        // the copy.
        var poswiata = kolorMarki.Clone();
        poswiata.Opacity = .3;
        _poswiata = new Pen(poswiata, 9);
        _poswiata.Freeze();
    }

    /// <summary><paramref name="otwor"/> = <c>null</c> (nie ma czego) -> bez otworu, przyciemnione jest całe okno.</summary>
    public void Ustaw(Rect? otwor, bool przyciemnij)
    {
        // Rect? compares by value, so repeated calls with the same hole skip the redraw.
        if (_otwor == otwor && _przyciemnij == przyciemnij) return;
        _otwor = otwor;
        _przyciemnij = przyciemnij;

        // Przyciemnienie łapie kliknięcia, samo podświetlenie przepuszcza je do programu.
        IsHitTestVisible = przyciemnij;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var cale = new Rect(AdornedElement.RenderSize);

        Rect? otwor = _otwor is { } o ? new(o.X - Margines, o.Y - Margines, o.Width + 2 * Margines, o.Height + 2 * Margines) : null;

        if (_przyciemnij)
        {
            Geometry geo = new RectangleGeometry(cale);   // bez otworu, gdy nie ma celu
            if (otwor is { } d)
                geo = new CombinedGeometry(GeometryCombineMode.Exclude, geo,
                    new RectangleGeometry(d, 6, 6));

            dc.DrawGeometry(Przyciemnienie, null, geo);
        }

        if (otwor is { } d2)
        {
            // The wide faint glow is drawn first so the 3 px frame lies on top of it.
            dc.DrawRoundedRectangle(null, _poswiata, d2, 6, 6);
            dc.DrawRoundedRectangle(null, _ramka, d2, 6, 6);
        }
    }

    private static Brush Zamrozony(Brush b)
    {
        b.Freeze();
        return b;
    }
}
