-- Stand-in for the web shop's own procedure [web].[Price Group Recalculate Vendor Stock], which
-- ItemSupplier.RecalculateVendorStock calls once the supplier stock is written. The web shop's
-- tables are not part of this project, so it recalculates nothing; it only lets the call run.
CREATE PROCEDURE [web].[Price Group Recalculate Vendor Stock]
AS
BEGIN
  SET NOCOUNT ON;
END
GO
