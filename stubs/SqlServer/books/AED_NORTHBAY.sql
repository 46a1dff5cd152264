-- North Bay: IV-00001 paid through a reconciled bank receipt, IV-00002 paid in cash, IV-00003
-- outstanding, IV-00004 made from a transferred cash sale; a cash sale whose debtor name is a
-- plate; a credit note against IV-00003.
INSERT INTO GLMast VALUES ('310-1000','Maybank current account','SBK','MYR'),('320-0000','Cash in hand','SCH','MYR');
INSERT INTO PaymentMethod VALUES ('MAYBANK','310-1000','SBK','T'),('CASH','320-0000','SCH','T');
INSERT INTO IV VALUES
 (1,'IV-00001','2025-01-10 00:00:00.000','2025-01-10 10:15:00.000',3,'6f1c2d3e-4a5b-4c6d-8e7f-90a1b2c3d4e5',101,'F','T','A','MYR',1,'WXY 1234','300-A001','Ahmad Motors','HQ',200,200,12,0,212,0,0,0),
 (2,'IV-00002','2025-01-12 00:00:00.000','2025-01-12 16:40:00.000',2,'0b7e8f90-1a2b-4c3d-9e4f-5a6b7c8d9e0f',102,'F','T','A','MYR',1,'VBA 88','300-C010','Walk-in','HQ',90,90,5.4,0,95.4,0,0,0),
 (3,'IV-00003','2025-02-03 00:00:00.000','2025-02-03 09:05:00.000',1,'c2d3e4f5-a6b7-4c8d-9e0f-1a2b3c4d5e6f',103,'F','T','A','MYR',1,'JKL 5','300-J005','Jaya Logistics','HQ',452.83,452.83,27.17,0,480,0,0,0),
 (4,'IV-00004','2025-02-05 00:00:00.000','2025-02-05 11:30:00.000',1,'d4e5f6a7-b8c9-4d0e-8f1a-2b3c4d5e6f70',104,'F','T','A','MYR',1,'','300-K020','Kedai Ban','HQ',150,150,0,0,150,0,0,0);
INSERT INTO IVDTL VALUES
 (1001,1,'SRV-OIL','Engine oil service','UNIT',1,200,'','',NULL),
 (2001,2,'PRT-WIPER','Wiper blade','PCS',2,90,'','',NULL),
 (3001,3,'PRT-TYRE','Tyre 195/65R15','PCS',4,452.83,'','',NULL),
 (4001,4,'PRT-BATT','Battery NS60','UNIT',1,150,'CS','CS-00001',5001);
INSERT INTO ARInvoice VALUES
 (101,'IV-00001','IV',1,'MYR',1,212,212,212,212,0,'F','A',9001,0,0,0),
 (102,'IV-00002','IV',2,'MYR',1,95.4,95.4,95.4,95.4,0,'F','A',9002,0,0,0),
 (103,'IV-00003','IV',3,'MYR',1,480,480,0,0,480,'F','A',9003,0,0,0),
 (104,'IV-00004','IV',4,'MYR',1,150,150,0,0,150,'F','A',9004,0,0,0);
INSERT INTO CS VALUES
 (1,'CS-00001','2025-02-05 00:00:00.000','2025-02-05 11:31:00.000',NULL,'F','T','MYR','','300-K020','Kedai Ban','HQ',150,150,0,0,150,'IV',4),
 (2,'CS-00002','2025-02-06 00:00:00.000','2025-02-06 14:02:00.000',NULL,'F','T','MYR','','CASH','bkt 77','HQ',60,60,0,0,60,'',NULL);
INSERT INTO CSDTL VALUES
 (5001,1,'PRT-BATT','Battery NS60','UNIT',1,150,'','',NULL),
 (5002,2,'SRV-WASH','Car wash','UNIT',1,60,'','',NULL);
INSERT INTO ARCN VALUES (801,'CN-00001','CN',1,'F',30);
INSERT INTO CN VALUES (1,'CN-00001','2025-02-10 00:00:00.000','2025-02-10 12:00:00.000',801,'F','T','A','MYR','JKL 5','300-J005','Jaya Logistics','HQ','IV-00003',28.3,28.3,1.7,0,30);
INSERT INTO CNDTL VALUES (6001,1,'PRT-TYRE','Tyre price adjustment','PCS',1,28.3,'IV','IV-00003',3001);
INSERT INTO CB VALUES (301,'RP',201,'OR','F','A',9101,'MYR',1,212),(302,'RP',202,'OR','F','A',9102,'MYR',1,95.4);
INSERT INTO ARPayment VALUES
 (201,'OR-00001',301,'F','A','MYR',1,1,212,212,212,0,0,9201,NULL,'',0,0),
 (202,'OR-00002',302,'F','A','MYR',1,1,95.4,95.4,95.4,0,0,9202,NULL,'',0,0);
INSERT INTO ARPaymentDTL VALUES
 (501,201,'MAYBANK','F',NULL,'',0,212,212,212,1,0),
 (502,202,'CASH','F',NULL,'',0,95.4,95.4,95.4,1,0);
INSERT INTO ARPaymentKnockOff VALUES (401,201,'RI',101,212,0,'F'),(402,202,'RI',102,95.4,0,'F');
-- Earlier receipts, two knock-offs each, against invoices before this sample: the history of a
-- normal ledger, more rows than the observer's allocation cap.
WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x+1 FROM n WHERE x<33000)
INSERT INTO ARPaymentKnockOff SELECT 100000+x,100000+(x+1)/2,'RI',200000+x,10,0,'F' FROM n;
INSERT INTO BankRecon VALUES (701,'310-1000','2025-01-31 00:00:00.000');
INSERT INTO BankTrans VALUES (601,'RP',201,501,'310-1000',212,'2025-01-31 00:00:00.000'),(602,'RP',202,502,'320-0000',95.4,NULL);
