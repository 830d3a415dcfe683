namespace quameVik.Android
{
    /// <summary>
    /// 应用安装状态
    /// </summary>
    public enum InstallState
    {
        /// <summary>
        /// （旧）发送安装任务
        /// </summary>
        SendInstallTask = 0,
        /// <summary>
        /// （旧）退到后台，pushAPK(构建Apk安装命令)
        /// </summary>
        RecvPushAndAppExit = 1,
        /// <summary>
        /// （旧）pushAPK(构建Apk安装命令)
        /// </summary>
        RecvPushAndAppNoExit = 2,
        /// <summary>
        /// 下载出错
        /// </summary>
        DownloadError = 3,
        /// <summary>
        /// 安装App失败
        /// </summary>
        InstallError = 4,
        /// <summary>
        /// 安装App成功
        /// </summary>
        InstallSuccess = 5,
        /// <summary>
        /// 有更新或是被删除
        /// </summary>
        HaveUpdateOrDelete = 6,
        /// <summary>
        /// 下载中
        /// </summary>
        Downloading = 10,
        /// <summary>
        /// 安装中
        /// </summary>
        Installing = 11,
        /// <summary>
        /// 下载完成
        /// </summary>
        DownloadSuccess = 12,
        /// <summary>
        /// Each number here is set explicitly. An int of 7 to 9 or 14 still casts without error,
        /// giving an InstallState with no name, so check with Enum.IsDefined when reading outside
        /// values.
        /// </summary>
        StopInstall = 13,
        AwaitInstall = 15,
    }
}
