/*
 * Numbers the phases of a certificate task, from no task, through applying for a certificate, to
 * configuring it.
 */
namespace SslCertServiceIISCom
{
    // 进程步骤
    internal enum TaskStep
    {
        Null = 0,
        ApplyCertIng,        // 正在申请证书
        ApplyCertDefer,      // 申请证书失败后的停顿阶段.
        ApplyCertCompleted,  // 申请证书完成
        // 以上表示连接服务器我们的后台获取证书，如果失败，还会重试。如果我们的后台获取证书成功，则向WEB服务器写证书.
        ConfigCertIng,       // 正在配置证书，失败这次升级进程失败，直接退出等待下次升级
        ConfigCertCompleted, // 配置证书完成
    }
}
