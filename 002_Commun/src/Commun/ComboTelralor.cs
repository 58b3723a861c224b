namespace ZalriTix.Commun;

/// <summary>
/// Liste déroulante au style TELRALOR : choix dans la liste seulement (DropDownList), police du thème,
/// et une lecture seule qui ne grise pas.
/// </summary>
public class ComboTelralor : ComboBox
{
    private const int WM_KEYDOWN = 0x100, WM_CHAR = 0x102, WM_SYSKEYDOWN = 0x104,
                      WM_LBUTTONDOWN = 0x201, WM_LBUTTONDBLCLK = 0x203, WM_MOUSEWHEEL = 0x20A;

    public ComboTelralor()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        Font = Theme.Police;
        ForeColor = Theme.Texte;
    }

    /// <summary>Lecture seule : la liste ne s'ouvre plus et le choix ne change ni à la souris, ni à la molette, ni au clavier.</summary>
    public bool LectureSeule { get; set; }

    protected override void WndProc(ref Message m)
    {
        if (LectureSeule && m.Msg is WM_KEYDOWN or WM_CHAR or WM_SYSKEYDOWN or WM_LBUTTONDOWN or WM_LBUTTONDBLCLK or WM_MOUSEWHEEL)
            return;
        base.WndProc(ref m);
    }
}
