/*
 * Shared enums and one delegate type for the theme library's options: badges, colour harmony,
 * decoration layers, frames, gauge zones, icons, notifications, textures, theme families, tones
 * and window materials. Every enum except DecorKind takes its values from declaration order
 * starting at 0, so inserting a member shifts the numbers of all later ones.
 */
using System;

namespace ThemeLibrary
{
    public enum BadgeKind { Accent, Success, Warning, Danger, Neutral }

    /// <summary>
    /// Any comes first, so a default ColorHarmony is Any; the same holds for ThemeTone.
    /// </summary>
    public enum ColorHarmony { Any, Complementary, Analogous, Triadic, SplitComplementary, Tetradic, Monochrome }

    /// <summary>
    /// Each layer has its own bit, so layers combine with |; for example, Stars | Vignette is 6.
    /// None is 0 and means no layers, and HasFlag(None) is true for every value.
    /// </summary>
    [Flags]
    public enum DecorKind
    {
        None = 0,
        Orbs = 1,
        Stars = 2,
        Vignette = 4,
        Grid = 8,
        Scanlines = 16,
        PolarGrid = 32
    }

    public enum FrameKind { None, TripleLine, DoubleGold, ArtNouveau, Egyptian, Engraved, Seal, Riveted }

    public enum GaugeZoneLevel { Success, Warning, Danger, Accent }

    public enum IconKind
    {
        None, Home, Menu, Close, Plus, Minus, Check,
        ChevronLeft, ChevronRight, ChevronUp, ChevronDown,
        ArrowLeft, ArrowRight, ArrowUp, ArrowDown,
        Refresh, Undo, Redo, Search, Filter, Sort, MoreHorizontal, MoreVertical,
        ExternalLink, Link, Copy, Cut, Paste, Edit, Trash, Save, Download, Upload, Share, Print,
        File, FileText, Folder, FolderOpen, Archive, Image, Music, Video, Code, Database, HardDrive, Cloud,
        Info, Warning, Error, Success, Help, Bell, Lock, Unlock, Key, Shield, Eye, EyeOff,
        User, Users, Mail, Chat, Phone, Globe, Wifi, Send,
        Clock, Calendar, Hourglass, History, Settings, Sliders, Wrench, Power,
        Play, Pause, Stop, SkipForward, SkipBack, Volume, Mute, Microphone,
        LineChart, BarChart, PieChart, Table, List, Grid, Layers, Tag, Bookmark, Star, Heart, Flag, Pin, Map, Compass,
        Sun, Moon, Hexagram, Pentagram, EyeOfProvidence, Ankh, Saturn, Candle, Crystal, Scroll, Book, Quill, Infinity, YinYang,
        Fire, Water, Wind, Mountain, AlchemyFire, AlchemyWater, AlchemyAir, AlchemyEarth, Mercury, Sulfur, Salt, Cards, Zodiac
    }

    public enum NotificationKind { Info, Success, Warning, Error }

    public delegate void SearchRequestedEventHandler(object sender, SearchRequestedEventArgs e);

    public enum TextureKind { None, Parchment, Lapis, Papyrus, Washi, Marble, Malachite, Obsidian, Brass, Aluminium }

    public enum ThemeFamily { Glass, Steel, Parchment, Stone, Terminal }

    public enum ThemeTone { Any, Dark, Light }

    public enum WindowMaterial { None, Blur, Acrylic, Mica }
}
