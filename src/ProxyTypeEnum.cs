/*
 * Names two proxy modes; the ProxyType setting defaults to the string SystemProxy, matching the
 * first member.
 */
namespace home_file_manager {
    public enum ProxyTypeEnum {
        SystemProxy,
        ManualProxy
    }
}
