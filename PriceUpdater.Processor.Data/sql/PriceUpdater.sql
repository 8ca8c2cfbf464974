-- The tables that the DTOs of PriceUpdater.Processor.Data map, with the columns that the code
-- reads, and the procedure that ItemSupplier.ResetStock calls.
CREATE TABLE [dbo].[EW$Kreditor] (
  [Nummer] varchar(20) NOT NULL,
  [Navn] varchar(30) NOT NULL,
  [Søgenavn] varchar(30) NOT NULL,
  [Valutakode] varchar(10) NOT NULL,
  [Spærret] int NOT NULL,
  [LeverandørKode] varchar(20) NOT NULL,
  [Vendor Id] int NOT NULL,
  PRIMARY KEY ([Nummer])
);
GO
CREATE TABLE [dbo].[EW$KreditorRabatGruppe] (
  [KreditorNr] varchar(20) NOT NULL,
  [VareRabatGruppe] varchar(20) NOT NULL,
  [RabatPct] decimal(38,10) NOT NULL,
  [BonusPct] decimal(38,10) NOT NULL,
  PRIMARY KEY ([KreditorNr], [VareRabatGruppe])
);
GO
CREATE TABLE [dbo].[EW$Valutakurs] (
  [Valutakode] varchar(10) NOT NULL,
  [Valutakursbeløb] decimal(38,10) NOT NULL,
  [ValutaKursKøbspris] decimal(38,10) NOT NULL,
  [Startdato] datetime NOT NULL,
  PRIMARY KEY ([Valutakode], [Startdato])
);
GO
CREATE TABLE [dbo].[EW$Vare] (
  [Nummer] varchar(20) NOT NULL,
  [Varerabatgruppe] varchar(20) NOT NULL,
  [Statistikgruppe] int NOT NULL,
  [AlternativtVarenr] varchar(20) NOT NULL,
  [Varekategorikode] varchar(20) NOT NULL,
  [Bruttopris] decimal(38,10) NOT NULL,
  [Skjules] tinyint NOT NULL,
  [Producent] varchar(20) NOT NULL,
  [ProduktKategori] varchar(30) NULL,
  [Udgået] tinyint NOT NULL,
  [Listepris] decimal(38,10) NULL,
  [Fastpris] int NOT NULL,
  [Mærkning] varchar(20) NOT NULL,
  PRIMARY KEY ([Nummer])
);
GO
CREATE TABLE [dbo].[EW$Varekategori] (
  [Kode] varchar(20) NOT NULL,
  [StatistkGruppe] int NOT NULL,
  [VareRabatGruppe] varchar(20) NOT NULL,
  [Producent] varchar(10) NOT NULL,
  [Varetype] varchar(20) NOT NULL,
  [RabatSatsSalg] decimal(38,10) NOT NULL,
  [LevRabatSats] decimal(38,10) NOT NULL,
  PRIMARY KEY ([Kode])
);
GO
CREATE TABLE [dbo].[EW$Varekøbspris] (
  [Varenr_] varchar(30) NOT NULL,
  [Leverandørnr] varchar(30) NOT NULL,
  [Startdato] datetime NOT NULL,
  [Valutakode] varchar(10) NOT NULL,
  [Variantkode] varchar(10) NOT NULL,
  [Enhedskode] varchar(10) NOT NULL,
  [Min_ antal] decimal(38,10) NOT NULL,
  [Købspris] decimal(38,10) NOT NULL,
  [Slutdato] datetime NOT NULL,
  [LevVarenr] varchar(30) NOT NULL,
  [KøbsPrisDkk] decimal(38,10) NOT NULL,
  [Note] varchar(80) NOT NULL,
  [Lagerantal] varchar(10) NOT NULL,
  [Bonus] decimal(38,10) NOT NULL,
  [BruttoKøbspris] decimal(38,10) NOT NULL,
  [Rabatsats] decimal(38,10) NOT NULL,
  [Udgået] tinyint NOT NULL,
  [Leverandørs ekstravarenr_] varchar(30) NOT NULL,
  [Stregkode] varchar(30) NOT NULL,
  [Producent] varchar(30) NULL,
  [Varetype] varchar(30) NULL,
  [Bruttopristrigger] decimal(38,10) NOT NULL,
  [BruttoprisUdløser] tinyint NOT NULL,
  [SalgsRabat] decimal(38,10) NOT NULL,
  [Salgspris] decimal(38,10) NOT NULL,
  [SalgsprisOpdater] tinyint NOT NULL,
  [PriserRettet] datetime NOT NULL,
  [ListeprisUdløser] tinyint NULL,
  PRIMARY KEY ([Varenr_], [Leverandørnr], [Startdato], [Valutakode], [Variantkode], [Enhedskode], [Min_ antal])
);
GO
CREATE TABLE [dbo].[EW$Vareleverandør] (
  [Kreditornr] varchar(20) NOT NULL,
  [Varenr] varchar(20) NOT NULL,
  [Variantkode] varchar(10) NOT NULL,
  [Leveringstid] varchar(32) NOT NULL,
  [LevVarenr] varchar(30) NOT NULL,
  [LevBeholdning] decimal(38,10) NOT NULL,
  [Opdateret] datetime NOT NULL,
  [EanNr] varchar(20) NOT NULL,
  [NextDelDate] datetime NOT NULL,
  [Indlæsningsvarekategori] varchar(20) NOT NULL,
  [ProducentVarenr] varchar(30) NULL,
  [EkstraTransitTid] int NOT NULL,
  PRIMARY KEY ([Kreditornr], [Varenr], [Variantkode])
);
GO
CREATE TABLE [dbo].[EW$IndlæsningsHoved] (
  [Kode] varchar(20) NOT NULL,
  [Beskrivelse] varchar(30) NOT NULL,
  [Leverandør] varchar(20) NOT NULL,
  [Navn] varchar(50) NOT NULL,
  [Indlæst Dato] datetime NOT NULL,
  [Indlæst Kl_] datetime NOT NULL,
  [Opdateret] datetime NOT NULL,
  [Opdateret Kl_] datetime NOT NULL,
  [Varekategorikode] varchar(20) NOT NULL,
  [VareRabatGruppe] varchar(20) NOT NULL,
  [FjernMellemrum] tinyint NOT NULL,
  [PrisGælderFra] datetime NOT NULL,
  [PrisGælderTil] datetime NOT NULL,
  [LevRabatsats] decimal(38,10) NOT NULL,
  [StatistikGruppe] int NOT NULL,
  [Producent] varchar(40) NOT NULL,
  [BruttoprisUdløser] tinyint NOT NULL,
  [SalgsprisOpdater] tinyint NOT NULL,
  [Update] tinyint NOT NULL,
  [IsProcessing] tinyint NOT NULL,
  [ListeprisUdløser] tinyint NOT NULL,
  [HjemtagelsesOmkostning] decimal(38,10) NOT NULL,
  [Update (Tid)] datetime NOT NULL,
  [AutoFilUploadIntervalDage] int NOT NULL,
  [AutoFilUploadWeekends] tinyint NOT NULL,
  [EAN Type] varchar(20) NOT NULL,
  [IndlæsLevlager] tinyint NOT NULL,
  [IndlæsLevPriser] tinyint NOT NULL,
  PRIMARY KEY ([Kode])
);
GO
CREATE TABLE [dbo].[EW$Indlæsningslinier] (
  [Hovedkode] varchar(20) NOT NULL,
  [Fundet] tinyint NOT NULL,
  [Kreditornr] varchar(20) NOT NULL,
  [Varenr] varchar(20) NOT NULL,
  [Lev_Varenr] varchar(30) NOT NULL,
  [LagerAntal] decimal(38,20) NOT NULL,
  [Købspris] decimal(38,20) NULL,
  [EANNr] varchar(20) NULL,
  [Bruttopris] decimal(38,20) NULL,
  [Salgspris] decimal(38,20) NULL,
  [BruttoprisUdløser] tinyint NULL,
  [SalgsprisOpdater] tinyint NULL,
  [Bruttovægt] decimal(38,20) NULL,
  [Nettovægt] decimal(38,20) NULL,
  [ListeprisUdløser] tinyint NULL,
  [EkstraTransitTid] int NOT NULL
);
GO
CREATE TYPE [dbo].[Lds_PriceUpdater_ItemList] AS TABLE (
  [ItemId] varchar(20) NOT NULL
);
GO
-- Sets the stock to 0 on the creditor's supplier rows of the category whose item is not in the
-- list and that still hold stock, and returns the number of rows it changed.
CREATE PROCEDURE [dbo].[Lds_PriceUpdater_ResetStock]
  @itemList [dbo].[Lds_PriceUpdater_ItemList] READONLY,
  @category varchar(20),
  @kreditor varchar(20)
AS
BEGIN
  SET NOCOUNT ON;
  UPDATE [dbo].[EW$Vareleverandør] SET [LevBeholdning] = 0
  WHERE [Kreditornr] = @kreditor
    AND [Indlæsningsvarekategori] = @category
    AND [LevBeholdning] <> 0
    AND [Varenr] NOT IN (SELECT [ItemId] FROM @itemList);
  SELECT @@ROWCOUNT;
END
GO
