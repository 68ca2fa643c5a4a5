namespace NR.SixPaths
{
    // Cell numbers of the Six-Paths pack's own face sheet, for SnFace's HeroFace(eye, brow, mouth).
    // FaceSheet is the eye cell: 16 cells, 0-15, in the order SnFace names them. That order is
    // the one SnFace.CanBlink and BlinkCells describe for the own rig: 0-7 and 13-15 are open
    // eyes that may blink, 8-12 may not (pain, wince, the two closed cells, dead), 10 is the shut
    // cell (closed) and 11 the half-closed one (blink).
    public static class FaceSheet
    {
        public const int Neutral = 0, Determined = 1, Angry = 2, Attack = 3, Happy = 4, Smirk = 5,
            Focus = 6, Effort = 7, Pain = 8, Wince = 9, Closed = 10, Blink = 11, Dead = 12,
            Surprised = 13, Calm = 14, Shocked = 15;
    }

    // The brow cell (HeroFace.brow). 0 is the plain brow. As in NrFace and HeroFace.All:
    // 1 angry, 2 the pained/crossed brow, 3 raised wide (shocked), 4 intense (determined),
    // 5 strained (crazed, scream); focused has a cell of its own.
    public static class Eye
    {
        public const int Angry = 1, Cross = 2, Wide = 3, Intense = 4, Strain = 5, Focused = 6;
    }

    // The mouth cell (HeroFace.mouth), numbered as the same faces in NrFace's normal table:
    // neutral/determined 0, grin 1, shout 2, angry and wince 3, smirk 4, surprised 5, pain 6,
    // yell 7, dead 8, calm 10, effort 11.
    public static class Mouth
    {
        public const int Calm = 0, Smile = 1, Shout = 2, Open = 3, Intense = 4, Wide = 5, Pain = 6,
            Yell = 7, Slack = 8, Shut = 10, Determined = 11;
    }
}
