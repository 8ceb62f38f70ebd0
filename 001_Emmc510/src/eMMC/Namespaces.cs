// Namespaces that the driver files import; the types they hold live elsewhere.
namespace Emmc500.BurstRead { internal static class NamespacePlaceholder { } }
namespace Emmc500.MicronPsa { internal static class NamespacePlaceholder { } }
namespace eMMC500.MicronPsa { internal static class NamespacePlaceholder { } }
namespace AlgoEmmc { internal static class NamespacePlaceholder { } }
namespace AlgoEmmc500 { internal static class NamespacePlaceholder { } }
namespace Micron { internal static class NamespacePlaceholder { } }
namespace Logging { internal static class NamespacePlaceholder { } }
