using System;

namespace quameVik.Android
{
    /// <summary>
    /// Bussiness common action.
    /// 终端通用动作
    /// </summary>
    [Serializable]
    public enum BizCommonAction
    {
        /// <summary>
        /// None is 0, so default and unset values read as None. Shutdown through InstallApp take 1
        /// to 6 by position, so inserting or reordering members above MoveGroup changes their
        /// numbers.
        /// </summary>
        None,
        /// <summary>
        /// 关闭
        /// </summary>
        Shutdown,
        /// <summary>
        /// 重启
        /// </summary>
        Restart,
        /// <summary>
        /// 锁屏
        /// </summary>
        LockScreen,
        /// <summary>
        /// 恢复出厂
        /// </summary>
        FactoryReset,
        /// <summary>
        /// 安装应用（已安装）
        /// </summary>
        DownApp,
        /// <summary>
        /// 安装应用（线上安装）
        /// </summary>
        InstallApp,
        /// <summary>
        /// 移动分组
        /// </summary>
        MoveGroup = 8,
        /// <summary>
        /// 终端更改标签
        /// </summary>
        SetLabel = 13,
        /// <summary>
        /// 移除
        /// </summary>
        Unenroll = 14,

        /// <summary>
        /// 获取GPS定位
        /// </summary>
        CollectLocation = 107,
        /// <summary>
        /// 上传GPS定位
        /// </summary>
        UploadLocation = 108
    }
}
