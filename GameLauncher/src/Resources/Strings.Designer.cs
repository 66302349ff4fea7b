namespace GameLauncher.Resources {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Strings {
        private static System.Resources.ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;
        
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("GameLauncher.Resources.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string ApplicationTitle {
            get {
                return ResourceManager.GetString("ApplicationTitle", resourceCulture);
            }
        }
        
        public static string CardLabel {
            get {
                return ResourceManager.GetString("CardLabel", resourceCulture);
            }
        }
        
        public static string GameButtonStart {
            get {
                return ResourceManager.GetString("GameButtonStart", resourceCulture);
            }
        }
        
        public static string GameButtonStop {
            get {
                return ResourceManager.GetString("GameButtonStop", resourceCulture);
            }
        }
        
        public static string KeyChipLabel {
            get {
                return ResourceManager.GetString("KeyChipLabel", resourceCulture);
            }
        }
        
        public static string HomeAccount {
            get {
                return ResourceManager.GetString("HomeAccount", resourceCulture);
            }
        }
        
        public static string HomePassword {
            get {
                return ResourceManager.GetString("HomePassword", resourceCulture);
            }
        }
        
        public static string HomePasswordPlaceholder {
            get {
                return ResourceManager.GetString("HomePasswordPlaceholder", resourceCulture);
            }
        }
        
        public static string HomeLogin {
            get {
                return ResourceManager.GetString("HomeLogin", resourceCulture);
            }
        }
        
        public static string HomeLoggingIn {
            get {
                return ResourceManager.GetString("HomeLoggingIn", resourceCulture);
            }
        }
        
        public static string HomeLogout {
            get {
                return ResourceManager.GetString("HomeLogout", resourceCulture);
            }
        }
        
        public static string HomeCabinetMode {
            get {
                return ResourceManager.GetString("HomeCabinetMode", resourceCulture);
            }
        }
        
        public static string HomeCabinetModeWarning {
            get {
                return ResourceManager.GetString("HomeCabinetModeWarning", resourceCulture);
            }
        }
        
        public static string HomePleaseLoginFirst {
            get {
                return ResourceManager.GetString("HomePleaseLoginFirst", resourceCulture);
            }
        }
        
        public static string HomeEnterAccountAndPassword {
            get {
                return ResourceManager.GetString("HomeEnterAccountAndPassword", resourceCulture);
            }
        }
        
        public static string HomeTooManyAttempts {
            get {
                return ResourceManager.GetString("HomeTooManyAttempts", resourceCulture);
            }
        }
        
        public static string HomeInvalidCredentials {
            get {
                return ResourceManager.GetString("HomeInvalidCredentials", resourceCulture);
            }
        }
        
        public static string HomeRemainingAttempts {
            get {
                return ResourceManager.GetString("HomeRemainingAttempts", resourceCulture);
            }
        }
        
        public static string HomeAccountBanned {
            get {
                return ResourceManager.GetString("HomeAccountBanned", resourceCulture);
            }
        }
        
        public static string HomeNetworkError {
            get {
                return ResourceManager.GetString("HomeNetworkError", resourceCulture);
            }
        }
        
        public static string HomeConnectionTimeout {
            get {
                return ResourceManager.GetString("HomeConnectionTimeout", resourceCulture);
            }
        }
        
        public static string HomeServerError {
            get {
                return ResourceManager.GetString("HomeServerError", resourceCulture);
            }
        }
        
        public static string HomeRequestException {
            get {
                return ResourceManager.GetString("HomeRequestException", resourceCulture);
            }
        }
        
        public static string HomeRegisterNewCard {
            get {
                return ResourceManager.GetString("HomeRegisterNewCard", resourceCulture);
            }
        }
        
        public static string HomeVersionLabel {
            get {
                return ResourceManager.GetString("HomeVersionLabel", resourceCulture);
            }
        }
        
        public static string HomeVersionOffline {
            get {
                return ResourceManager.GetString("HomeVersionOffline", resourceCulture);
            }
        }
        
        public static string UnknownVersion {
            get {
                return ResourceManager.GetString("UnknownVersion", resourceCulture);
            }
        }

        public static string MessageApplicationAlreadyRunning {
            get {
                return ResourceManager.GetString("MessageApplicationAlreadyRunning", resourceCulture);
            }
        }

        public static string MessageCacheCleared {
            get {
                return ResourceManager.GetString("MessageCacheCleared", resourceCulture);
            }
        }

        public static string MessageCannotStartProcess {
            get {
                return ResourceManager.GetString("MessageCannotStartProcess", resourceCulture);
            }
        }

        public static string MessageError {
            get {
                return ResourceManager.GetString("MessageError", resourceCulture);
            }
        }

        public static string MessageWarning {
            get {
                return ResourceManager.GetString("MessageWarning", resourceCulture);
            }
        }

        public static string MessageFileNotFound {
            get {
                return ResourceManager.GetString("MessageFileNotFound", resourceCulture);
            }
        }

        public static string MessageGameNotSupportedOnDriveE {
            get {
                return ResourceManager.GetString("MessageGameNotSupportedOnDriveE", resourceCulture);
            }
        }

        public static string MessageGameStartFailed {
            get {
                return ResourceManager.GetString("MessageGameStartFailed", resourceCulture);
            }
        }

        public static string MessageGameStopFailed {
            get {
                return ResourceManager.GetString("MessageGameStopFailed", resourceCulture);
            }
        }

        public static string MessageInfo {
            get {
                return ResourceManager.GetString("MessageInfo", resourceCulture);
            }
        }

        public static string MessageNoCacheToClear {
            get {
                return ResourceManager.GetString("MessageNoCacheToClear", resourceCulture);
            }
        }

        public static string MessageSuccess {
            get {
                return ResourceManager.GetString("MessageSuccess", resourceCulture);
            }
        }

        public static string MessageWheelBaseRequired {
            get {
                return ResourceManager.GetString("MessageWheelBaseRequired", resourceCulture);
            }
        }

        public static string MessageLoginRequired {
            get {
                return ResourceManager.GetString("MessageLoginRequired", resourceCulture);
            }
        }

        public static string MessageIo4CabinetModeOnly {
            get {
                return ResourceManager.GetString("MessageIo4CabinetModeOnly", resourceCulture);
            }
        }

        public static string MenuGamepad {
            get {
                return ResourceManager.GetString("MenuGamepad", resourceCulture);
            }
        }

        public static string MenuGraphics {
            get {
                return ResourceManager.GetString("MenuGraphics", resourceCulture);
            }
        }

        public static string MenuHome {
            get {
                return ResourceManager.GetString("MenuHome", resourceCulture);
            }
        }

        public static string MenuKeyboard {
            get {
                return ResourceManager.GetString("MenuKeyboard", resourceCulture);
            }
        }

        public static string MenuSettings {
            get {
                return ResourceManager.GetString("MenuSettings", resourceCulture);
            }
        }

        public static string MenuSimulation {
            get {
                return ResourceManager.GetString("MenuSimulation", resourceCulture);
            }
        }

        public static string MenuSteeringWheel {
            get {
                return ResourceManager.GetString("MenuSteeringWheel", resourceCulture);
            }
        }

        public static string MenuUpdate {
            get {
                return ResourceManager.GetString("MenuUpdate", resourceCulture);
            }
        }

        public static string TrayHome {
            get {
                return ResourceManager.GetString("TrayHome", resourceCulture);
            }
        }

        public static string SettingsAbout {
            get {
                return ResourceManager.GetString("SettingsAbout", resourceCulture);
            }
        }

        public static string SettingsLanguage {
            get {
                return ResourceManager.GetString("SettingsLanguage", resourceCulture);
            }
        }

        public static string SettingsLanguageChinese {
            get {
                return ResourceManager.GetString("SettingsLanguageChinese", resourceCulture);
            }
        }

        public static string SettingsLanguageEnglish {
            get {
                return ResourceManager.GetString("SettingsLanguageEnglish", resourceCulture);
            }
        }

        public static string SettingsLanguageFrench {
            get {
                return ResourceManager.GetString("SettingsLanguageFrench", resourceCulture);
            }
        }

        public static string SettingsLanguageGerman {
            get {
                return ResourceManager.GetString("SettingsLanguageGerman", resourceCulture);
            }
        }

        public static string SettingsLanguageItalian {
            get {
                return ResourceManager.GetString("SettingsLanguageItalian", resourceCulture);
            }
        }

        public static string SettingsLanguageJapanese {
            get {
                return ResourceManager.GetString("SettingsLanguageJapanese", resourceCulture);
            }
        }

        public static string SettingsLanguageKorean {
            get {
                return ResourceManager.GetString("SettingsLanguageKorean", resourceCulture);
            }
        }

        public static string SettingsLanguagePortuguese {
            get {
                return ResourceManager.GetString("SettingsLanguagePortuguese", resourceCulture);
            }
        }

        public static string SettingsLanguageRussian {
            get {
                return ResourceManager.GetString("SettingsLanguageRussian", resourceCulture);
            }
        }

        public static string SettingsLanguageSpanish {
            get {
                return ResourceManager.GetString("SettingsLanguageSpanish", resourceCulture);
            }
        }

        public static string SettingsLanguageThai {
            get {
                return ResourceManager.GetString("SettingsLanguageThai", resourceCulture);
            }
        }

        public static string SettingsLanguageTraditionalChinese {
            get {
                return ResourceManager.GetString("SettingsLanguageTraditionalChinese", resourceCulture);
            }
        }

        public static string SettingsLanguageVietnamese {
            get {
                return ResourceManager.GetString("SettingsLanguageVietnamese", resourceCulture);
            }
        }

        public static string SettingsPersonalization {
            get {
                return ResourceManager.GetString("SettingsPersonalization", resourceCulture);
            }
        }

        public static string SettingsTheme {
            get {
                return ResourceManager.GetString("SettingsTheme", resourceCulture);
            }
        }

        public static string SettingsThemeDark {
            get {
                return ResourceManager.GetString("SettingsThemeDark", resourceCulture);
            }
        }

        public static string SettingsThemeLight {
            get {
                return ResourceManager.GetString("SettingsThemeLight", resourceCulture);
            }
        }

        public static string UpdateTitle {
            get {
                return ResourceManager.GetString("UpdateTitle", resourceCulture);
            }
        }

        public static string UpdateCurrentVersion {
            get {
                return ResourceManager.GetString("UpdateCurrentVersion", resourceCulture);
            }
        }

        public static string UpdateServerVersion {
            get {
                return ResourceManager.GetString("UpdateServerVersion", resourceCulture);
            }
        }

        public static string UpdateAvailableMessage {
            get {
                return ResourceManager.GetString("UpdateAvailableMessage", resourceCulture);
            }
        }

        public static string UpdateDownloadButton {
            get {
                return ResourceManager.GetString("UpdateDownloadButton", resourceCulture);
            }
        }

        public static string UpdateApplyButton {
            get {
                return ResourceManager.GetString("UpdateApplyButton", resourceCulture);
            }
        }

        public static string UpdateCancelButton {
            get {
                return ResourceManager.GetString("UpdateCancelButton", resourceCulture);
            }
        }

        public static string UpdateCheckButton {
            get {
                return ResourceManager.GetString("UpdateCheckButton", resourceCulture);
            }
        }

        public static string UpdateCheckFailedMessage {
            get {
                return ResourceManager.GetString("UpdateCheckFailedMessage", resourceCulture);
            }
        }

        public static string UpdateUpToDateMessage {
            get {
                return ResourceManager.GetString("UpdateUpToDateMessage", resourceCulture);
            }
        }

        public static string UpdateCloseButton {
            get {
                return ResourceManager.GetString("UpdateCloseButton", resourceCulture);
            }
        }

        public static string UpdateDownloadingMessage {
            get {
                return ResourceManager.GetString("UpdateDownloadingMessage", resourceCulture);
            }
        }

        public static string UpdateDownloadFailedMessage {
            get {
                return ResourceManager.GetString("UpdateDownloadFailedMessage", resourceCulture);
            }
        }

        public static string UpdateDownloadCancelledMessage {
            get {
                return ResourceManager.GetString("UpdateDownloadCancelledMessage", resourceCulture);
            }
        }

        public static string UpdateApplyNowMessage {
            get {
                return ResourceManager.GetString("UpdateApplyNowMessage", resourceCulture);
            }
        }

        public static string UpdateApplyingMessage {
            get {
                return ResourceManager.GetString("UpdateApplyingMessage", resourceCulture);
            }
        }

        public static string UpdateApplyFailedMessage {
            get {
                return ResourceManager.GetString("UpdateApplyFailedMessage", resourceCulture);
            }
        }

        public static string UpdateLocalFileMessage {
            get {
                return ResourceManager.GetString("UpdateLocalFileMessage", resourceCulture);
            }
        }

        public static string UpdateLocalPatchLabel {
            get {
                return ResourceManager.GetString("UpdateLocalPatchLabel", resourceCulture);
            }
        }

        public static string UpdateBrowseButton {
            get {
                return ResourceManager.GetString("UpdateBrowseButton", resourceCulture);
            }
        }

        public static string UpdateManualSelectPatchMessage {
            get {
                return ResourceManager.GetString("UpdateManualSelectPatchMessage", resourceCulture);
            }
        }

        public static string SimulationAimeioReader {
            get {
                return ResourceManager.GetString("SimulationAimeioReader", resourceCulture);
            }
        }

        public static string SimulationAimeioReaderCardHint {
            get {
                return ResourceManager.GetString("SimulationAimeioReaderCardHint", resourceCulture);
            }
        }

        public static string SimulationAimeioResourcesSection {
            get {
                return ResourceManager.GetString("SimulationAimeioResourcesSection", resourceCulture);
            }
        }

        public static string SimulationCoinToCredit {
            get {
                return ResourceManager.GetString("SimulationCoinToCredit", resourceCulture);
            }
        }

        public static string SimulationDefault {
            get {
                return ResourceManager.GetString("SimulationDefault", resourceCulture);
            }
        }

        public static string SimulationFeatures {
            get {
                return ResourceManager.GetString("SimulationFeatures", resourceCulture);
            }
        }

        public static string SimulationFfb {
            get {
                return ResourceManager.GetString("SimulationFfb", resourceCulture);
            }
        }

        public static string SimulationFirewall {
            get {
                return ResourceManager.GetString("SimulationFirewall", resourceCulture);
            }
        }

        public static string SimulationHinataDllUpdateFailed {
            get {
                return ResourceManager.GetString("SimulationHinataDllUpdateFailed", resourceCulture);
            }
        }

        public static string SimulationHinataDllUpdateOk {
            get {
                return ResourceManager.GetString("SimulationHinataDllUpdateOk", resourceCulture);
            }
        }

        public static string SimulationHinataUpdateDriver {
            get {
                return ResourceManager.GetString("SimulationHinataUpdateDriver", resourceCulture);
            }
        }

        public static string SimulationHinataWebsite {
            get {
                return ResourceManager.GetString("SimulationHinataWebsite", resourceCulture);
            }
        }

        public static string SimulationInputMode {
            get {
                return ResourceManager.GetString("SimulationInputMode", resourceCulture);
            }
        }

        public static string SimulationInputModeGamepad {
            get {
                return ResourceManager.GetString("SimulationInputModeGamepad", resourceCulture);
            }
        }

        public static string SimulationInputModeKeyboard {
            get {
                return ResourceManager.GetString("SimulationInputModeKeyboard", resourceCulture);
            }
        }

        public static string SimulationInputModeWheel {
            get {
                return ResourceManager.GetString("SimulationInputModeWheel", resourceCulture);
            }
        }

        public static string SimulationInputRatio {
            get {
                return ResourceManager.GetString("SimulationInputRatio", resourceCulture);
            }
        }

        public static string SimulationCabinetPosition {
            get {
                return ResourceManager.GetString("SimulationCabinetPosition", resourceCulture);
            }
        }

        public static string SimulationCabinetPositionClient2 {
            get {
                return ResourceManager.GetString("SimulationCabinetPositionClient2", resourceCulture);
            }
        }

        public static string SimulationCabinetPositionClient3 {
            get {
                return ResourceManager.GetString("SimulationCabinetPositionClient3", resourceCulture);
            }
        }

        public static string SimulationCabinetPositionClient4 {
            get {
                return ResourceManager.GetString("SimulationCabinetPositionClient4", resourceCulture);
            }
        }

        public static string SimulationCabinetPositionHost1 {
            get {
                return ResourceManager.GetString("SimulationCabinetPositionHost1", resourceCulture);
            }
        }

        public static string SimulationCabinetPositionSingle {
            get {
                return ResourceManager.GetString("SimulationCabinetPositionSingle", resourceCulture);
            }
        }

        public static string SimulationPreferredAdapter {
            get {
                return ResourceManager.GetString("SimulationPreferredAdapter", resourceCulture);
            }
        }

        public static string SimulationRegion {
            get {
                return ResourceManager.GetString("SimulationRegion", resourceCulture);
            }
        }

        public static string SimulationRegionInternational {
            get {
                return ResourceManager.GetString("SimulationRegionInternational", resourceCulture);
            }
        }

        public static string SimulationRegionJapan {
            get {
                return ResourceManager.GetString("SimulationRegionJapan", resourceCulture);
            }
        }

        public static string SimulationRemotePortalURL {
            get {
                return ResourceManager.GetString("SimulationRemotePortalURL", resourceCulture);
            }
        }

        public static string GraphicsAntiAliasing {
            get {
                return ResourceManager.GetString("GraphicsAntiAliasing", resourceCulture);
            }
        }

        public static string GraphicsDefault {
            get {
                return ResourceManager.GetString("GraphicsDefault", resourceCulture);
            }
        }

        public static string GraphicsEffects {
            get {
                return ResourceManager.GetString("GraphicsEffects", resourceCulture);
            }
        }

        public static string GraphicsFoliage {
            get {
                return ResourceManager.GetString("GraphicsFoliage", resourceCulture);
            }
        }

        public static string GraphicsFullscreenMode {
            get {
                return ResourceManager.GetString("GraphicsFullscreenMode", resourceCulture);
            }
        }

        public static string GraphicsFullscreenModeBorderless {
            get {
                return ResourceManager.GetString("GraphicsFullscreenModeBorderless", resourceCulture);
            }
        }

        public static string GraphicsFullscreenModeFullscreen {
            get {
                return ResourceManager.GetString("GraphicsFullscreenModeFullscreen", resourceCulture);
            }
        }

        public static string GraphicsFullscreenModeWindowed {
            get {
                return ResourceManager.GetString("GraphicsFullscreenModeWindowed", resourceCulture);
            }
        }

        public static string GraphicsGameNotStartedMessage {
            get {
                return ResourceManager.GetString("GraphicsGameNotStartedMessage", resourceCulture);
            }
        }

        public static string GraphicsPostProcess {
            get {
                return ResourceManager.GetString("GraphicsPostProcess", resourceCulture);
            }
        }

        public static string GraphicsQualitySettings {
            get {
                return ResourceManager.GetString("GraphicsQualitySettings", resourceCulture);
            }
        }

        public static string GraphicsRenderResolution {
            get {
                return ResourceManager.GetString("GraphicsRenderResolution", resourceCulture);
            }
        }

        public static string GraphicsResolution {
            get {
                return ResourceManager.GetString("GraphicsResolution", resourceCulture);
            }
        }

        public static string GraphicsShadow {
            get {
                return ResourceManager.GetString("GraphicsShadow", resourceCulture);
            }
        }

        public static string GraphicsShading {
            get {
                return ResourceManager.GetString("GraphicsShading", resourceCulture);
            }
        }

        public static string GraphicsTexture {
            get {
                return ResourceManager.GetString("GraphicsTexture", resourceCulture);
            }
        }

        public static string GraphicsViewDistance {
            get {
                return ResourceManager.GetString("GraphicsViewDistance", resourceCulture);
            }
        }

        public static string KeyboardAccelerate {
            get {
                return ResourceManager.GetString("KeyboardAccelerate", resourceCulture);
            }
        }

        public static string KeyboardAutoNeutral {
            get {
                return ResourceManager.GetString("KeyboardAutoNeutral", resourceCulture);
            }
        }

        public static string KeyboardBrake {
            get {
                return ResourceManager.GetString("KeyboardBrake", resourceCulture);
            }
        }

        public static string KeyboardCoin {
            get {
                return ResourceManager.GetString("KeyboardCoin", resourceCulture);
            }
        }

        public static string KeyboardDefault {
            get {
                return ResourceManager.GetString("KeyboardDefault", resourceCulture);
            }
        }

        public static string KeyboardGear {
            get {
                return ResourceManager.GetString("KeyboardGear", resourceCulture);
            }
        }

        public static string KeyboardGear1 {
            get {
                return ResourceManager.GetString("KeyboardGear1", resourceCulture);
            }
        }

        public static string KeyboardGear2 {
            get {
                return ResourceManager.GetString("KeyboardGear2", resourceCulture);
            }
        }

        public static string KeyboardGear3 {
            get {
                return ResourceManager.GetString("KeyboardGear3", resourceCulture);
            }
        }

        public static string KeyboardGear4 {
            get {
                return ResourceManager.GetString("KeyboardGear4", resourceCulture);
            }
        }

        public static string KeyboardGear5 {
            get {
                return ResourceManager.GetString("KeyboardGear5", resourceCulture);
            }
        }

        public static string KeyboardGear6 {
            get {
                return ResourceManager.GetString("KeyboardGear6", resourceCulture);
            }
        }

        public static string KeyboardKeyMapping {
            get {
                return ResourceManager.GetString("KeyboardKeyMapping", resourceCulture);
            }
        }

        public static string KeyboardMenuDown {
            get {
                return ResourceManager.GetString("KeyboardMenuDown", resourceCulture);
            }
        }

        public static string KeyboardMenuLeft {
            get {
                return ResourceManager.GetString("KeyboardMenuLeft", resourceCulture);
            }
        }

        public static string KeyboardMenuRight {
            get {
                return ResourceManager.GetString("KeyboardMenuRight", resourceCulture);
            }
        }

        public static string KeyboardMenuUp {
            get {
                return ResourceManager.GetString("KeyboardMenuUp", resourceCulture);
            }
        }

        public static string KeyboardNotSet {
            get {
                return ResourceManager.GetString("KeyboardNotSet", resourceCulture);
            }
        }

        public static string KeyboardPressKey {
            get {
                return ResourceManager.GetString("KeyboardPressKey", resourceCulture);
            }
        }

        public static string KeyboardScanCard {
            get {
                return ResourceManager.GetString("KeyboardScanCard", resourceCulture);
            }
        }

        public static string KeyboardService {
            get {
                return ResourceManager.GetString("KeyboardService", resourceCulture);
            }
        }

        public static string KeyboardShiftDown {
            get {
                return ResourceManager.GetString("KeyboardShiftDown", resourceCulture);
            }
        }

        public static string KeyboardShiftUp {
            get {
                return ResourceManager.GetString("KeyboardShiftUp", resourceCulture);
            }
        }

        public static string KeyboardSmoothingRate {
            get {
                return ResourceManager.GetString("KeyboardSmoothingRate", resourceCulture);
            }
        }

        public static string KeyboardSmoothSteering {
            get {
                return ResourceManager.GetString("KeyboardSmoothSteering", resourceCulture);
            }
        }

        public static string KeyboardStart {
            get {
                return ResourceManager.GetString("KeyboardStart", resourceCulture);
            }
        }

        public static string KeyboardSteeringLeft {
            get {
                return ResourceManager.GetString("KeyboardSteeringLeft", resourceCulture);
            }
        }

        public static string KeyboardSteeringRight {
            get {
                return ResourceManager.GetString("KeyboardSteeringRight", resourceCulture);
            }
        }

        public static string KeyboardTest {
            get {
                return ResourceManager.GetString("KeyboardTest", resourceCulture);
            }
        }

        public static string KeyboardViewChange {
            get {
                return ResourceManager.GetString("KeyboardViewChange", resourceCulture);
            }
        }

        public static string GamepadAccel {
            get {
                return ResourceManager.GetString("GamepadAccel", resourceCulture);
            }
        }

        public static string GamepadAccel90 {
            get {
                return ResourceManager.GetString("GamepadAccel90", resourceCulture);
            }
        }

        public static string GamepadAutoNeutral {
            get {
                return ResourceManager.GetString("GamepadAutoNeutral", resourceCulture);
            }
        }

        public static string GamepadBrake {
            get {
                return ResourceManager.GetString("GamepadBrake", resourceCulture);
            }
        }

        public static string GamepadCoin {
            get {
                return ResourceManager.GetString("GamepadCoin", resourceCulture);
            }
        }

        public static string GamepadDeadzoneSettings {
            get {
                return ResourceManager.GetString("GamepadDeadzoneSettings", resourceCulture);
            }
        }

        public static string GamepadDefault {
            get {
                return ResourceManager.GetString("GamepadDefault", resourceCulture);
            }
        }

        public static string GamepadFeatures {
            get {
                return ResourceManager.GetString("GamepadFeatures", resourceCulture);
            }
        }

        public static string GamepadInfoBarMessage {
            get {
                return ResourceManager.GetString("GamepadInfoBarMessage", resourceCulture);
            }
        }

        public static string GamepadKeyMapping {
            get {
                return ResourceManager.GetString("GamepadKeyMapping", resourceCulture);
            }
        }

        public static string GamepadLeftStick {
            get {
                return ResourceManager.GetString("GamepadLeftStick", resourceCulture);
            }
        }

        public static string GamepadRightStick {
            get {
                return ResourceManager.GetString("GamepadRightStick", resourceCulture);
            }
        }

        public static string GamepadRumbleDuration {
            get {
                return ResourceManager.GetString("GamepadRumbleDuration", resourceCulture);
            }
        }

        public static string GamepadRumbleSettings {
            get {
                return ResourceManager.GetString("GamepadRumbleSettings", resourceCulture);
            }
        }

        public static string GamepadRumbleStrength {
            get {
                return ResourceManager.GetString("GamepadRumbleStrength", resourceCulture);
            }
        }

        public static string GamepadScanCard {
            get {
                return ResourceManager.GetString("GamepadScanCard", resourceCulture);
            }
        }

        public static string GamepadService {
            get {
                return ResourceManager.GetString("GamepadService", resourceCulture);
            }
        }

        public static string GamepadShiftDown {
            get {
                return ResourceManager.GetString("GamepadShiftDown", resourceCulture);
            }
        }

        public static string GamepadShiftUp {
            get {
                return ResourceManager.GetString("GamepadShiftUp", resourceCulture);
            }
        }

        public static string GamepadSingleStick {
            get {
                return ResourceManager.GetString("GamepadSingleStick", resourceCulture);
            }
        }

        public static string GamepadStart {
            get {
                return ResourceManager.GetString("GamepadStart", resourceCulture);
            }
        }

        public static string GamepadTest {
            get {
                return ResourceManager.GetString("GamepadTest", resourceCulture);
            }
        }

        public static string GamepadTimeUp {
            get {
                return ResourceManager.GetString("GamepadTimeUp", resourceCulture);
            }
        }

        public static string GamepadViewChange {
            get {
                return ResourceManager.GetString("GamepadViewChange", resourceCulture);
            }
        }

        public static string WheelAccel {
            get {
                return ResourceManager.GetString("WheelAccel", resourceCulture);
            }
        }

        public static string WheelAccel90Optimize {
            get {
                return ResourceManager.GetString("WheelAccel90Optimize", resourceCulture);
            }
        }

        public static string WheelBase {
            get {
                return ResourceManager.GetString("WheelBase", resourceCulture);
            }
        }

        public static string WheelBaseDamperFraction {
            get {
                return ResourceManager.GetString("WheelBaseDamperFraction", resourceCulture);
            }
        }

        public static string WheelBrake {
            get {
                return ResourceManager.GetString("WheelBrake", resourceCulture);
            }
        }

        public static string WheelButtons {
            get {
                return ResourceManager.GetString("WheelButtons", resourceCulture);
            }
        }

        public static string WheelCenterSpring {
            get {
                return ResourceManager.GetString("WheelCenterSpring", resourceCulture);
            }
        }

        public static string WheelCoin {
            get {
                return ResourceManager.GetString("WheelCoin", resourceCulture);
            }
        }

        public static string WheelConstantForce {
            get {
                return ResourceManager.GetString("WheelConstantForce", resourceCulture);
            }
        }

        public static string WheelDamper {
            get {
                return ResourceManager.GetString("WheelDamper", resourceCulture);
            }
        }

        public static string WheelDeadband {
            get {
                return ResourceManager.GetString("WheelDeadband", resourceCulture);
            }
        }

        public static string WheelDefault {
            get {
                return ResourceManager.GetString("WheelDefault", resourceCulture);
            }
        }

        public static string WheelDetectAxisDetected {
            get {
                return ResourceManager.GetString("WheelDetectAxisDetected", resourceCulture);
            }
        }

        public static string WheelDetectButtonDetected {
            get {
                return ResourceManager.GetString("WheelDetectButtonDetected", resourceCulture);
            }
        }

        public static string WheelDetectConnectFailed {
            get {
                return ResourceManager.GetString("WheelDetectConnectFailed", resourceCulture);
            }
        }

        public static string WheelDetectNoDevice {
            get {
                return ResourceManager.GetString("WheelDetectNoDevice", resourceCulture);
            }
        }

        public static string WheelDetectPressButton {
            get {
                return ResourceManager.GetString("WheelDetectPressButton", resourceCulture);
            }
        }

        public static string WheelDetectPressPedal {
            get {
                return ResourceManager.GetString("WheelDetectPressPedal", resourceCulture);
            }
        }

        public static string WheelDetectTimeout {
            get {
                return ResourceManager.GetString("WheelDetectTimeout", resourceCulture);
            }
        }

        public static string WheelDpadButton {
            get {
                return ResourceManager.GetString("WheelDpadButton", resourceCulture);
            }
        }

        public static string WheelFfbSettings {
            get {
                return ResourceManager.GetString("WheelFfbSettings", resourceCulture);
            }
        }

        public static string WheelGear1 {
            get {
                return ResourceManager.GetString("WheelGear1", resourceCulture);
            }
        }

        public static string WheelGear2 {
            get {
                return ResourceManager.GetString("WheelGear2", resourceCulture);
            }
        }

        public static string WheelGear3 {
            get {
                return ResourceManager.GetString("WheelGear3", resourceCulture);
            }
        }

        public static string WheelGear4 {
            get {
                return ResourceManager.GetString("WheelGear4", resourceCulture);
            }
        }

        public static string WheelGear5 {
            get {
                return ResourceManager.GetString("WheelGear5", resourceCulture);
            }
        }

        public static string WheelGear6 {
            get {
                return ResourceManager.GetString("WheelGear6", resourceCulture);
            }
        }

        public static string WheelMappingSettings {
            get {
                return ResourceManager.GetString("WheelMappingSettings", resourceCulture);
            }
        }

        public static string WheelMenuDown {
            get {
                return ResourceManager.GetString("WheelMenuDown", resourceCulture);
            }
        }

        public static string WheelMenuLeft {
            get {
                return ResourceManager.GetString("WheelMenuLeft", resourceCulture);
            }
        }

        public static string WheelMenuRight {
            get {
                return ResourceManager.GetString("WheelMenuRight", resourceCulture);
            }
        }

        public static string WheelMenuUp {
            get {
                return ResourceManager.GetString("WheelMenuUp", resourceCulture);
            }
        }

        public static string WheelMessageBaseSameAsButtons {
            get {
                return ResourceManager.GetString("WheelMessageBaseSameAsButtons", resourceCulture);
            }
        }

        public static string WheelMessageBaseSameAsPedals {
            get {
                return ResourceManager.GetString("WheelMessageBaseSameAsPedals", resourceCulture);
            }
        }

        public static string WheelMessageBaseSameAsPedalsAndButtons {
            get {
                return ResourceManager.GetString("WheelMessageBaseSameAsPedalsAndButtons", resourceCulture);
            }
        }

        public static string WheelPedals {
            get {
                return ResourceManager.GetString("WheelPedals", resourceCulture);
            }
        }

        public static string WheelReverse {
            get {
                return ResourceManager.GetString("WheelReverse", resourceCulture);
            }
        }

        public static string WheelRumbleDuration {
            get {
                return ResourceManager.GetString("WheelRumbleDuration", resourceCulture);
            }
        }

        public static string WheelRumbleStrength {
            get {
                return ResourceManager.GetString("WheelRumbleStrength", resourceCulture);
            }
        }

        public static string WheelScanCard {
            get {
                return ResourceManager.GetString("WheelScanCard", resourceCulture);
            }
        }

        public static string WheelSequentialShifter {
            get {
                return ResourceManager.GetString("WheelSequentialShifter", resourceCulture);
            }
        }

        public static string WheelService {
            get {
                return ResourceManager.GetString("WheelService", resourceCulture);
            }
        }

        public static string WheelShiftDown {
            get {
                return ResourceManager.GetString("WheelShiftDown", resourceCulture);
            }
        }

        public static string WheelShiftUp {
            get {
                return ResourceManager.GetString("WheelShiftUp", resourceCulture);
            }
        }

        public static string WheelShifter {
            get {
                return ResourceManager.GetString("WheelShifter", resourceCulture);
            }
        }

        public static string WheelStart {
            get {
                return ResourceManager.GetString("WheelStart", resourceCulture);
            }
        }

        public static string WheelTest {
            get {
                return ResourceManager.GetString("WheelTest", resourceCulture);
            }
        }

        public static string WheelTester {
            get {
                return ResourceManager.GetString("WheelTester", resourceCulture);
            }
        }

        public static string WheelTesterConnected {
            get {
                return ResourceManager.GetString("WheelTesterConnected", resourceCulture);
            }
        }

        public static string WheelTesterDevice {
            get {
                return ResourceManager.GetString("WheelTesterDevice", resourceCulture);
            }
        }

        public static string WheelTesterErrorConnecting {
            get {
                return ResourceManager.GetString("WheelTesterErrorConnecting", resourceCulture);
            }
        }

        public static string WheelTesterErrorPolling {
            get {
                return ResourceManager.GetString("WheelTesterErrorPolling", resourceCulture);
            }
        }

        public static string WheelTesterErrorRefreshing {
            get {
                return ResourceManager.GetString("WheelTesterErrorRefreshing", resourceCulture);
            }
        }

        public static string WheelTesterFailedToConnect {
            get {
                return ResourceManager.GetString("WheelTesterFailedToConnect", resourceCulture);
            }
        }

        public static string WheelTesterNoDeviceSelected {
            get {
                return ResourceManager.GetString("WheelTesterNoDeviceSelected", resourceCulture);
            }
        }

        public static string WheelTesterTitle {
            get {
                return ResourceManager.GetString("WheelTesterTitle", resourceCulture);
            }
        }

        public static string WheelTimeUp {
            get {
                return ResourceManager.GetString("WheelTimeUp", resourceCulture);
            }
        }

        public static string WheelViewChange {
            get {
                return ResourceManager.GetString("WheelViewChange", resourceCulture);
            }
        }
    }
}
