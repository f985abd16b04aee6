/*
 * Exposes a fixed set of screen texts as static read-only properties, and each property returns
 * the exact spelling of its own identifier through nameof. The text is settled by the compiler, so
 * it never changes while the program runs. The class keeps no state and needs no setup, and
 * callers may read any property at any time and in any order.
 */
namespace RalveDor.AppForms.Items
{
    /// <summary>Texts of the quick journal screen, named by their callers; no text table was shipped,
    /// so each returns its own name.</summary>
    internal static class CurrentLang
    {
        /// <summary>
        /// Because nameof is evaluated by the compiler, renaming this property also changes the
        /// text that every caller receives. A caller gets "longopsdialog__title", with the double
        /// underscore, exactly as written.
        /// </summary>
        public static string longopsdialog__title => nameof(longopsdialog__title);
        /// <summary>
        /// The entries from here on share one prefix and differ only in their suffix. Each returns
        /// its full identifier, prefix and suffix together. No two properties can return the same
        /// text, since C# forbids two members with the same name in one class.
        /// </summary>
        public static string longopsyscu_26chs3688ttl => nameof(longopsyscu_26chs3688ttl);
        public static string longopsyscu_33h627z8oj8c => nameof(longopsyscu_33h627z8oj8c);
        public static string longopsyscu_34chlanisc5q => nameof(longopsyscu_34chlanisc5q);
        public static string longopsyscu_3ie4ywggwbb4 => nameof(longopsyscu_3ie4ywggwbb4);
        public static string longopsyscu_5sf2169dny73 => nameof(longopsyscu_5sf2169dny73);
        public static string longopsyscu_6072znzfv1r2 => nameof(longopsyscu_6072znzfv1r2);
        public static string longopsyscu_6k7dy3k4y1ce => nameof(longopsyscu_6k7dy3k4y1ce);
        public static string longopsyscu_6w9o0j3ned9v => nameof(longopsyscu_6w9o0j3ned9v);
        public static string longopsyscu_7wet9svzwbfd => nameof(longopsyscu_7wet9svzwbfd);
        public static string longopsyscu_8yjjwvk6ugq1 => nameof(longopsyscu_8yjjwvk6ugq1);
        public static string longopsyscu_auv89ygyruoh => nameof(longopsyscu_auv89ygyruoh);
        public static string longopsyscu_az8tjo4ftfln => nameof(longopsyscu_az8tjo4ftfln);
        public static string longopsyscu_edlfny9f6ek3 => nameof(longopsyscu_edlfny9f6ek3);
        public static string longopsyscu_eduwr4y2xkld => nameof(longopsyscu_eduwr4y2xkld);
        public static string longopsyscu_egabu8q5ai88 => nameof(longopsyscu_egabu8q5ai88);
        public static string longopsyscu_esawni4y0nli => nameof(longopsyscu_esawni4y0nli);
        public static string longopsyscu_f2ad7l34u88q => nameof(longopsyscu_f2ad7l34u88q);
        public static string longopsyscu_fw4uycju0ayc => nameof(longopsyscu_fw4uycju0ayc);
        public static string longopsyscu_gyjc5t7f8gam => nameof(longopsyscu_gyjc5t7f8gam);
        public static string longopsyscu_hf6b9ujozhpz => nameof(longopsyscu_hf6b9ujozhpz);
        public static string longopsyscu_hjr3mb4v1mnd => nameof(longopsyscu_hjr3mb4v1mnd);
        public static string longopsyscu_i2k6urnvgomn => nameof(longopsyscu_i2k6urnvgomn);
        public static string longopsyscu_ip4scw05ngm8 => nameof(longopsyscu_ip4scw05ngm8);
        public static string longopsyscu_l5uclcgugqd9 => nameof(longopsyscu_l5uclcgugqd9);
        public static string longopsyscu_mlin92lrmgnu => nameof(longopsyscu_mlin92lrmgnu);
        public static string longopsyscu_mwxaytrrkkb5 => nameof(longopsyscu_mwxaytrrkkb5);
        public static string longopsyscu_no8voeuyvmfo => nameof(longopsyscu_no8voeuyvmfo);
        public static string longopsyscu_npig8w8ckj7g => nameof(longopsyscu_npig8w8ckj7g);
        public static string longopsyscu_p85xk4vofxi0 => nameof(longopsyscu_p85xk4vofxi0);
        public static string longopsyscu_pw3puie3in2o => nameof(longopsyscu_pw3puie3in2o);
        public static string longopsyscu_q5jfhlpeseuz => nameof(longopsyscu_q5jfhlpeseuz);
        public static string longopsyscu_ryrf1fne9rew => nameof(longopsyscu_ryrf1fne9rew);
        public static string longopsyscu_shyi38c3xzdl => nameof(longopsyscu_shyi38c3xzdl);
        public static string longopsyscu_u3zfv9m034ce => nameof(longopsyscu_u3zfv9m034ce);
        public static string longopsyscu_u6m0u32pabb7 => nameof(longopsyscu_u6m0u32pabb7);
        public static string longopsyscu_vo18281wgezb => nameof(longopsyscu_vo18281wgezb);
        public static string longopsyscu_w260l9uf4fzk => nameof(longopsyscu_w260l9uf4fzk);
        public static string longopsyscu_wdedrpctqnkr => nameof(longopsyscu_wdedrpctqnkr);
        public static string longopsyscu_x6mxu92zm2r9 => nameof(longopsyscu_x6mxu92zm2r9);
        public static string longopsyscu_xv23ya09z3j4 => nameof(longopsyscu_xv23ya09z3j4);
        public static string longopsyscu_xv334tfb8sl0 => nameof(longopsyscu_xv334tfb8sl0);
        public static string longopsyscu_zjqbb90dpg5j => nameof(longopsyscu_zjqbb90dpg5j);
        /// <summary>
        /// The members are listed in ordinal order of their suffix, but nothing in this class
        /// depends on that order. A new entry can go anywhere as long as its name is unique, and
        /// its text will again be exactly its name.
        /// </summary>
        public static string longopsyscu_zkcqagpj860r => nameof(longopsyscu_zkcqagpj860r);
    }
}
