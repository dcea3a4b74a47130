-- 企业微信推送记录表与待推送查询过程，Pull_ShortMessage读取待推送行并回写推送结果
CREATE TABLE Tb_Hspr_WechatProcessPushLog
(
    IID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BussID NVARCHAR(50) NULL,
    BusinessType NVARCHAR(50) NULL,
    BusinessDetailedType NVARCHAR(50) NULL,
    CommID NVARCHAR(50) NULL,
    Mobile NVARCHAR(20) NULL,
    Content NVARCHAR(MAX) NULL,
    IsPush NVARCHAR(10) NULL,
    PushResult NVARCHAR(MAX) NULL,
    WechatUserid NVARCHAR(64) NULL,
    Request NVARCHAR(MAX) NULL,
    Response NVARCHAR(MAX) NULL,
    InterfaceUrl NVARCHAR(500) NULL
)
GO
-- 待推送的行
CREATE PROCEDURE Proc_WeChatBatchInformationPush
    @BussID NVARCHAR(50),
    @BusinessType NVARCHAR(50),
    @BusinessDetailedType NVARCHAR(50),
    @CommID NVARCHAR(50)
AS
    SELECT IID, Mobile, Content
    FROM Tb_Hspr_WechatProcessPushLog
    WHERE BussID = @BussID
      AND BusinessType = @BusinessType
      AND BusinessDetailedType = @BusinessDetailedType
      AND CommID = @CommID
      AND (IsPush IS NULL OR IsPush <> N'是')
GO
