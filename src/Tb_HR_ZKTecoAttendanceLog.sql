-- 接口日志表：Cnn.SaveLog、Cnn.SaveLogPush 写入
CREATE TABLE dbo.Tb_HR_ZKTecoAttendanceLog
(
    ID uniqueidentifier NOT NULL PRIMARY KEY,
    AddTime datetime NULL,
    InterfaceUrl nvarchar(500) NULL,
    Request nvarchar(max) NULL,
    response nvarchar(max) NULL,
    Message nvarchar(max) NULL
);
