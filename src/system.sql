CREATE TABLE licens (licens nvarchar(50) NOT NULL);
