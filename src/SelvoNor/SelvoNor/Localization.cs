/*
 * Holds the program's Turkish user and log texts as compile-time string constants in one static
 * class, grouped by prefix into errors, warnings, progress messages and log lines. Entries
 * containing {0} are composite format strings that need one argument; the others are used as they
 * stand. Because the members are const, their values are built into every assembly that references
 * them, so editing a text means rebuilding those callers too.
 */
namespace IxviNia
{
    /// <summary>
    /// Kullaniciya ve log dosyasina yazilan metinler
    /// </summary>
    static class Localization
    {
        /// <summary>
        /// Usage line with no format slot: the bracketed switch marks an optional argument and the
        /// pipe separates the two accepted mode words.
        /// </summary>
        public const string TR_ERR_TRLinstallerUsage = "Kullanım: SelvoNor.exe ADPATCH|ADUNPATCH <oyun klasörü> [/disablelogging]";
        /// <summary>
        /// The escaped quotes surround the {0} slot, so the folder path appears in quotes even when
        /// it contains spaces; formatting this without an argument throws FormatException.
        /// </summary>
        public const string TR_ERR_XIsNotGameFolder = "\"{0}\" bir Tomb Raider: Underworld oyun klasörü değil.";
        public const string TR_ERR_OccurredErrorPatching = "Yama yapılırken bir hata oluştu, yapılan değişiklikler geri alındı.";
        public const string TR_ERR_TargetFileWasNotFound = "Hedef dosya ana arşivde bulunamadı.";
        public const string TR_ERR_CannotFoundXInMainArchive = "{0} dosyası ana arşivde bulunamadı.";
        public const string TR_ERR_FontDescriptionTagIsMissing = "Yazı tipi tanımı bölümü bulunamadı.";
        public const string TR_ERR_CannotImportNewHashAndLocaleBecauseHeaderPadding = "Arşiv başlığında yer olmadığı için yeni dosya eklenemiyor.";
        public const string TR_ERR_BinaryReaderCannotBeNull = "BinaryReader boş olamaz.";
        public const string TR_ERR_DrmNumOfEntriesIsLessThanZero = "DRM dosyasındaki bölüm sayısı sıfırdan küçük.";
        /// <summary>
        /// Plain placeholder text with no format slot, for a value that could not be determined.
        /// </summary>
        public const string TR_ERR_UnknownValue = "<Bilinmiyor>";

        /// <summary>
        /// Warning texts, which differ from the errors above in reporting that the operation was
        /// cancelled rather than that it failed.
        /// </summary>
        public const string TR_WARN_CancellingPromptAlreadyPatched = "Oyun zaten yamalı, işlem iptal edildi.";
        public const string TR_WARN_CancellingPromptNotPatched = "Oyun yamalı değil, işlem iptal edildi.";
        public const string TR_WARN_XFileIsMissing = "{0} dosyası eksik.";

        /// <summary>
        /// Progress texts mostly come in begin/complete pairs; the two InComplete entries below
        /// report a partial subtitle import instead of success.
        /// </summary>
        public const string TR_INFO_PatchingProcessBegins = "Yama işlemi başlıyor...";
        public const string TR_INFO_PatchingProcessSuccess = "Yama işlemi başarıyla tamamlandı.";
        public const string TR_INFO_UnpatchingProcessBegins = "Yamayı kaldırma işlemi başlıyor...";
        public const string TR_INFO_UnpatchingProcessSuccess = "Yama başarıyla kaldırıldı.";
        public const string TR_INFO_LoadingMainArchive = "Ana arşiv yükleniyor...";
        public const string TR_INFO_LoadingMainArchiveComplete = "Ana arşiv yüklendi.";
        public const string TR_INFO_CreatingBackup = "Yedek oluşturuluyor...";
        public const string TR_INFO_CreatingBackupComplete = "Yedek oluşturuldu.";
        public const string TR_INFO_CreatingNewPart = "Yeni arşiv parçası oluşturuluyor...";
        public const string TR_INFO_CreatingNewPartComplete = "Yeni arşiv parçası oluşturuldu.";
        public const string TR_INFO_ImportingXFile = "Dosya aktarılıyor...";
        public const string TR_INFO_ImportingXFileComplete = "Dosya aktarıldı.";
        public const string TR_INFO_ImportingVoiceSubtitles = "Konuşma altyazıları aktarılıyor...";
        public const string TR_INFO_ImportingVoiceSubtitlesSuccess = "Konuşma altyazıları aktarıldı.";
        public const string TR_INFO_VoiceSubtitlesInComplete = "Konuşma altyazıları eksik aktarıldı.";
        public const string TR_INFO_ImportingCinematicSubtitles = "Ara sahne altyazıları aktarılıyor...";
        public const string TR_INFO_ImportingCinematicSubtitlesSuccess = "Ara sahne altyazıları aktarıldı.";
        public const string TR_INFO_CinematicSubtitlesInComplete = "Ara sahne altyazıları eksik aktarıldı.";
        public const string TR_INFO_ImportingTRFlag = "Türk bayrağı aktarılıyor...";
        public const string TR_INFO_ImportingTRFlagSuccess = "Türk bayrağı aktarıldı.";

        /// <summary>
        /// Log section titles have no slot, while each labeled line under them takes its value
        /// through {0}.
        /// </summary>
        public const string TR_LOG_SI_SystemInfo = "Sistem Bilgisi";
        public const string TR_LOG_SI_OSVersion = "İşletim Sistemi : {0}";
        public const string TR_LOG_SI_UsedArchBy_BS = "İşletim Sisteminin Mimarisi : {0}";
        public const string TR_LOG_SI_UsedArchBy_Deployer = "Yükleyicinin Mimarisi : {0}";
        public const string TR_LOG_SI_UsedDotNetVersion = ".NET Sürümü : {0}";
        public const string TR_LOG_GI_GameInfo = "Oyun Bilgisi";
        /// <summary>
        /// The label names MD5, so the formatted value should be an MD5 digest of the game
        /// executable.
        /// </summary>
        public const string TR_LOG_GI_GameEXEHash = "Oyun EXE Özeti (MD5) : {0}";
        public const string TR_LOG_GI_GameLocation = "Oyun Konumu : {0}";
        public const string TR_LOG_GameFolder = "Oyun Klasöründeki İşlemler";
        public const string TR_LOG_ExceptionInformationBegin = "Hata Bilgisi";
        /// <summary>
        /// The three exception lines each take one argument: type, message and location.
        /// </summary>
        public const string TR_LOG_ExTypeInfo = "Hata Tipi : {0}";
        public const string TR_LOG_ExMsgInfo = "Hata Mesajı : {0}";
        public const string TR_LOG_ExSiteInfo = "Hatanın Yeri : {0}";
    }
}
