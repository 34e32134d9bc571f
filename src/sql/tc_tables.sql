-- drarenex积分交易的本地记录表（SQL Server）
-- tc_tranid: 每笔积分交易取得的交易ID，冲正时按单号取最新一条，flag=1 表示已冲正
create table tc_tranid (
    nid int identity(1,1) primary key,
    billno varchar(50) not null,
    cardno varchar(50) not null,
    tranid varchar(32) not null,
    trandate varchar(14) not null,
    flag int not null default 0,
    dcreatetime datetime not null default getdate()
);

-- tc_point_reco: 每笔销售的本次积分与卡剩余积分
create table tc_point_reco (
    billno varchar(50) not null,
    cardno varchar(50) not null,
    point decimal(18,2) not null,
    totalpoint decimal(18,2) not null,
    dcreatetime datetime not null default getdate()
);
